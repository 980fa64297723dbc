// Plays the mod loader's (StarMap) part for the game stand-in: loads a mod from its mod folder in
// a load context of its own, then runs the game's frames and calls the mod as the loader does.
// Commands on standard input do what a player does; each command's output ends with "ok".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Brutal.ImGuiApi;
using KSA;
using StarMap.API;
using StarMap.API.Services;

namespace ModHost
{
    /// <summary>
    /// A mod's load context: the mod's assemblies come from its folder, while the game and the
    /// loader's API are the host's, shared with the mod.
    /// </summary>
    sealed class ModLoadContext : AssemblyLoadContext
    {
        readonly AssemblyDependencyResolver resolver;

        public ModLoadContext (string modAssembly) : base ("mod " + Path.GetFileNameWithoutExtension (modAssembly))
        {
            resolver = new AssemblyDependencyResolver (modAssembly);
        }

        protected override Assembly Load (AssemblyName name)
        {
            if (name.Name == "KSA" || name.Name == "StarMap.API")
                return null;
            var path = resolver.ResolveAssemblyToPath (name);
            return path != null ? LoadFromAssemblyPath (path) : null;
        }
    }

    /// <summary>
    /// The game's mod menu: the items the mods added.
    /// </summary>
    sealed class ModMenu : IModMenuService
    {
        public List<KeyValuePair<string, Action>> Items { get; } = new List<KeyValuePair<string, Action>> ();

        public void AddModMenuItem (string label, Action onSelected)
        {
            Items.Add (new KeyValuePair<string, Action> (label, onSelected));
        }
    }

    static class Host
    {
        const double FrameTime = 1.0 / 60.0;

        static readonly BlockingCollection<string> commands = new BlockingCollection<string> ();
        static readonly ManualResetEventSlim stopped = new ManualResetEventSlim ();
        static volatile bool quit;
        static int framesToRun;
        static readonly ModMenu menu = new ModMenu ();

        /// <summary>
        /// Usage: ModHost [mod assembly]. The default is the mod that this build made. The game's
        /// documents folder is KSA_DATA_DIR, or else a new scratch folder.
        /// </summary>
        static int Main (string[] args)
        {
            var modAssembly = args.Length > 0 ? Path.GetFullPath (args [0]) : Path.Combine (
                typeof (Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute> ().First (x => x.Key == "ModFolder").Value, "KRPC.KSA.dll");
            if (string.IsNullOrEmpty (Environment.GetEnvironmentVariable ("KSA_DATA_DIR")))
                Environment.SetEnvironmentVariable ("KSA_DATA_DIR", Path.Combine (Path.GetTempPath (), "ksa-modhost-" + Guid.NewGuid ().ToString ("N")));
            Console.Error.WriteLine ("Documents folder: " + Constants.DocumentsFolderPath);

            global::KSA.Program.Start ();
            var mod = Load (modAssembly);
            Call<StarMapAllModsLoadedAttribute> (mod);

            Console.CancelKeyPress += (sender, e) => {
                e.Cancel = true;
                quit = true;
            };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => {
                quit = true;
                stopped.Wait (TimeSpan.FromSeconds (5));
            };
            new Thread (() => {
                string line;
                while ((line = Console.ReadLine ()) != null)
                    commands.Add (line);
            }) { IsBackground = true }.Start ();

            var clock = Stopwatch.StartNew ();
            for (long frame = 0; !quit; frame++) {
                RunCommands ();
                if (quit)
                    break;
                RunFrame (mod);
                if (framesToRun > 0 && --framesToRun == 0)
                    Console.WriteLine ("ok");
                // The frames keep to 60 per second of real time.
                var wait = TimeSpan.FromSeconds ((frame + 1) * FrameTime) - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep (wait);
            }

            Call<StarMapUnloadAttribute> (mod);
            stopped.Set ();
            return 0;
        }

        /// <summary>
        /// Load the mod assembly in its own context and construct its [StarMapMod] class.
        /// </summary>
        static object Load (string path)
        {
            var assembly = new ModLoadContext (path).LoadFromAssemblyPath (path);
            var type = assembly.GetTypes ().First (x => x.IsDefined (typeof (StarMapModAttribute)));
            return Activator.CreateInstance (type, new object[] { menu });
        }

        /// <summary>
        /// Call the mod's method that has the attribute.
        /// </summary>
        static void Call<T> (object mod, params object[] args) where T : Attribute
        {
            mod.GetType ().GetMethods ().First (x => x.IsDefined (typeof (T))).Invoke (mod, args);
        }

        /// <summary>
        /// One frame, in the loader's order: the vehicle solvers, the GUI frame (the mod's
        /// before-GUI call, then the game's GUI pass), pre-render, then the mod's after-frame call.
        /// </summary>
        static void RunFrame (object mod)
        {
            Universe.ExecuteNextVehicleSolvers (FrameTime);
            ImGui.NewFrame ();
            Call<StarMapBeforeGuiAttribute> (mod, FrameTime);
            ImGuiWindow.DrawAll (global::KSA.Program.MainViewport as IViewport);
            Popup.DrawAll ();
            ImGui.Render ();
            global::KSA.Program.OnPreRender ();
            Call<StarMapAfterOnFrameAttribute> (mod, Universe.GetElapsedSeconds (), FrameTime * Universe.SimulationSpeed);
        }

        /// <summary>
        /// Run the commands that have arrived, stopping at "run N" until N frames have run.
        /// </summary>
        static void RunCommands ()
        {
            while (framesToRun == 0 && !quit && commands.TryTake (out var line)) {
                var words = line.Trim ().Split (' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                var rest = words.Length > 1 ? words [1] : string.Empty;
                try {
                    Run (words [0], rest);
                } catch (Exception e) {
                    Console.WriteLine ("error: " + (e.InnerException ?? e).Message);
                }
                if (framesToRun == 0)
                    Console.WriteLine ("ok");
            }
        }

        static void Run (string command, string rest)
        {
            switch (command) {
            case "menu":
                // With no label, lists the items; otherwise picks the item.
                if (rest.Length == 0)
                    foreach (var item in menu.Items)
                        Console.WriteLine (item.Key);
                else
                    menu.Items.First (x => x.Key == rest).Value ();
                break;
            case "click":
                ImGui.Click (Label (rest, out var occurrence), occurrence);
                break;
            case "type":
                var equals = rest.IndexOf ('=');
                ImGui.Type (Label (rest.Substring (0, equals), out occurrence), rest.Substring (equals + 1), occurrence);
                break;
            case "print":
                // The GUI pass, then the shapes drawn in the scene and the messages on screen.
                foreach (var drawn in ImGui.LastFrame)
                    Console.WriteLine (drawn);
                var gizmos = global::KSA.Program.GizmosRenderer;
                foreach (var line in gizmos.Lines)
                    Console.WriteLine ($"line from {line.From} to {line.To} colour {line.Color}");
                foreach (var box in gizmos.Boxes)
                    Console.WriteLine ($"box at {box.Center} half-axes {box.X} {box.Y} {box.Z} colour {box.Color}");
                foreach (var sphere in gizmos.Spheres)
                    Console.WriteLine ($"sphere at {sphere.Center} radius {sphere.Radius} colour {sphere.Color}");
                foreach (var alert in TimedAlert.OnScreen)
                    Console.WriteLine (alert.Warning ? $"warning \"{alert.Text}\"" : $"message \"{alert.Text}\" colour {alert.Color}");
                break;
            case "run":
                framesToRun = int.Parse (rest, System.Globalization.CultureInfo.InvariantCulture);
                break;
            case "speed":
                Universe.SetSimulationSpeed (double.Parse (rest, System.Globalization.CultureInfo.InvariantCulture), true);
                break;
            case "quit":
                quit = true;
                break;
            default:
                Console.WriteLine ("unknown command: " + command + " (menu [ITEM], click LABEL[ #N], type LABEL[ #N]=TEXT, print, run N, speed X, quit)");
                break;
            }
        }

        /// <summary>
        /// A label, and the occurrence that an ending " #n" names (1 when none).
        /// </summary>
        static string Label (string text, out int occurrence)
        {
            occurrence = 1;
            var i = text.LastIndexOf (" #", StringComparison.Ordinal);
            if (i >= 0 && int.TryParse (text.Substring (i + 2), out var n)) {
                occurrence = n;
                return text.Substring (0, i);
            }
            return text.Trim ();
        }
    }
}
