// Example program that plays the Unity engine's part for the Drawing service (KRPC.Drawing):
// it sets up a small star system in the game stand-in, starts the core with a Protobuf-over-TCP
// server on 127.0.0.1 (port from the first argument, else the server's tcp_port setting), and
// runs frames: the game clock, the core's update, the Drawing addon's Update and LateUpdate, and
// the core's end of frame. Commands on standard input:
//   draw          print what the engine stand-in would draw this frame, ending with "end"
//   map on|off    show the map view (scaled space, scene Map) or the flight view (scene Flight)
//   quit          stop
// Option --time-step SECONDS sets how far the game clock moves each frame (default 0.02; 0 stops
// it, so that drawings in a turning frame stay put).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using KRPC;
using KRPC.Drawing;
using KRPC.Server;
using KRPC.Service;
using KSP.UI.Screens.Mapview;
using UnityEngine;

namespace DrawingHost
{
    static class Program
    {
        const double frameSeconds = 0.02;

        static Camera flightCamera;

        static Camera mapCamera;

        static int frame;

        static int Main (string[] args)
        {
            string port = null;
            var timeStep = frameSeconds;
            for (var i = 0; i < args.Length; i++) {
                if (args [i] == "--time-step" && i + 1 < args.Length)
                    timeStep = double.Parse (args [++i], CultureInfo.InvariantCulture);
                else
                    port = args [i];
            }

            SetUpGame ();
            // The engine starts the addon, which loads the Drawing assembly. The core scans the
            // loaded assemblies for services, so the SpaceCenter stand-in's is loaded too.
            var addon = new GameObject ("KRPC.Drawing.Addon").AddComponent<Addon> ();
            RuntimeHelpers.RunClassConstructor (typeof(KRPC.SpaceCenter.Services.SpaceCenter).TypeHandle);
            Services.Init ();
            foreach (var error in Services.Instance.Errors)
                Console.Error.WriteLine (error);

            var config = new Configuration.Server { Name = "DrawingHost", Protocol = Protocol.Protobuf_TCP };
            config.Settings [Configuration.Server.SettingsPrefix (Protocol.Protobuf_TCP) + "address"] = "127.0.0.1";
            if (port != null)
                config.Settings [Configuration.Server.SettingsPrefix (Protocol.Protobuf_TCP) + "port"] = port;
            var core = Core.Instance;
            core.OnClientRequestingConnection += (sender, e) => e.Request.Allow ();
            core.Add (config.Create ());
            core.StartAll ();
            Console.WriteLine ("listening " + core.Servers.First ().Address);

            var commands = new BlockingCollection<string> ();
            var reader = new Thread (() => {
                string line;
                while ((line = Console.ReadLine ()) != null)
                    commands.Add (line);
            });
            reader.IsBackground = true;
            reader.Start ();

            var running = true;
            var clock = Stopwatch.StartNew ();
            while (running) {
                var frameStart = clock.Elapsed.TotalSeconds;
                Planetarium.UniversalTime += timeStep;
                CallContext.GameScene = MapView.MapIsEnabled ? GameScene.Map : GameScene.Flight;
                flightCamera.enabled = !MapView.MapIsEnabled;
                mapCamera.enabled = MapView.MapIsEnabled;
                core.Update ();
                Script (addon.Update);
                Script (addon.LateUpdate);
                core.EndFrame ();
                frame++;
                string command;
                while (commands.TryTake (out command))
                    running &= Run (command.Trim ());
                var rest = frameSeconds - (clock.Elapsed.TotalSeconds - frameStart);
                if (rest > 0)
                    Thread.Sleep (TimeSpan.FromSeconds (rest));
            }
            core.StopAll ();
            return 0;
        }

        /// <summary>
        /// A star, a planet and its moon, with the scene at the planet; a camera for each view.
        /// </summary>
        static void SetUpGame ()
        {
            var sun = new CelestialBody ("Sun", 1.1723328e18, 432000.0, null);
            var planet = new CelestialBody ("Planet", 3.5316e12, 21549.425, new Orbit (0.0, 0.0, 13599840256.0, 0.0, 0.0, Math.PI, 0.0, sun));
            var moon = new CelestialBody ("Moon", 6.5138398e10, 138984.38, new Orbit (0.1, 0.05, 12000000.0, 0.5, 1.0, 1.7, 0.0, planet));
            FlightGlobals.Bodies.AddRange (new [] { sun, planet, moon });
            FlightGlobals.currentMainBody = planet;

            flightCamera = new GameObject ("FlightCamera").AddComponent<Camera> ();
            flightCamera.transform.position = new Vector3 (0f, 0f, 1000f);
            mapCamera = new GameObject ("ScaledCamera").AddComponent<Camera> ();
            mapCamera.gameObject.layer = 10;
            mapCamera.transform.position = new Vector3 (0f, 0f, 5000f);
        }

        /// <summary>
        /// The engine logs an exception from a script and goes on with the frame.
        /// </summary>
        static void Script (Action update)
        {
            try {
                update ();
            } catch (Exception e) {
                Console.Error.WriteLine (e);
            }
        }

        static bool Run (string command)
        {
            if (command == "quit")
                return false;
            if (command == "draw")
                Draw ();
            else if (command == "map on" || command == "map off")
                MapView.MapIsEnabled = command == "map on";
            else if (command.Length > 0)
                Console.WriteLine ("unknown command: " + command);
            return true;
        }

        /// <summary>
        /// Every enabled renderer with its points, colour and width, and in the map view every
        /// visible map node.
        /// </summary>
        static void Draw ()
        {
            Console.WriteLine ("frame " + frame + " view " + (MapView.MapIsEnabled ? "map" : "flight"));
            foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer> ().Where (r => r.enabled)) {
                var line = renderer as LineRenderer;
                var text = renderer.gameObject.GetComponent<TextMesh> ();
                var filter = renderer.gameObject.GetComponent<MeshFilter> ();
                if (line != null) {
                    var dashed = line.textureMode == LineTextureMode.RepeatPerSegment && line.sharedMaterial != null && line.sharedMaterial.mainTexture != null;
                    Console.WriteLine ("line " + renderer.gameObject.name + " layer " + renderer.gameObject.layer +
                                       (line.loop ? " loop" : "") + (dashed ? " dashed" : "") +
                                       " width " + F (line.widthMultiplier * line.startWidth) + ".." + F (line.widthMultiplier * line.endWidth) +
                                       " colors " + string.Join (" ", line.colorGradient.colorKeys.Select (key => C (key.color) + "@" + F (key.time))) +
                                       " points " + string.Join (" ", Enumerable.Range (0, line.positionCount).Select (i => V (line.GetPosition (i)))));
                } else if (text != null) {
                    Console.WriteLine ("label " + renderer.gameObject.name + " layer " + renderer.gameObject.layer +
                                       " text \"" + text.text + "\" color " + C (text.color) +
                                       " at " + V (text.transform.position) + " scale " + F (text.transform.localScale.x));
                } else if (filter != null) {
                    var colors = filter.sharedMesh.colors;
                    Console.WriteLine ("mesh " + renderer.gameObject.name + " layer " + renderer.gameObject.layer +
                                       " color " + (colors.Length > 0 ? C (colors [0]) : "none") +
                                       " at " + V (renderer.transform.position) + " diameter " + F (renderer.transform.localScale.x));
                }
            }
            if (MapView.MapIsEnabled) {
                foreach (var node in UnityEngine.Object.FindObjectsOfType<MapNode> ().Where (n => n.Icon.visible)) {
                    var icon = node.IconSprite != null ? "image " + node.IconSprite.texture.width + "x" + node.IconSprite.texture.height : "icon " + node.IconIndex;
                    Console.WriteLine ("node " + node.gameObject.name + " caption \"" + node.Caption.Header + "\" color " + C (node.Icon.color) +
                                       " " + icon + " at " + V (node.transform.position));
                }
            }
            Console.WriteLine ("end");
        }

        static string F (float x)
        {
            return x.ToString ("G7", CultureInfo.InvariantCulture);
        }

        static string V (Vector3 v)
        {
            return "(" + F (v.x) + "," + F (v.y) + "," + F (v.z) + ")";
        }

        static string C (UnityEngine.Color c)
        {
            return "(" + F (c.r) + "," + F (c.g) + "," + F (c.b) + ")";
        }
    }
}
