/*
 * Supports the drawing tests by running the DrawingHost program in a child process and talking to
 * it two ways: commands on standard input, and kRPC calls through a connected client. Each draw
 * command makes the host print one frame as a header line, one line per drawn item and a closing
 * end line; DrawingHost queues these lines from the output reader, and Drawing parses them with
 * regular expressions into Drawn records. Wire builds and reads the protobuf encodings of
 * arguments and results, and View holds the camera geometry used to compute expected sizes. Any
 * standard error line other than the core's log fails the test at disposal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// The example program DrawingHost, started as a process of its own on a free port, with a
    /// client connected to it. Its standard input takes the commands, its standard output gives
    /// what it draws.
    /// </summary>
    sealed class DrawingHost : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled by the asynchronous output reader and drained by ReadLine, so lines stay in order
        /// until read.
        /// </summary>
        readonly BlockingCollection<string> output = new BlockingCollection<string> ();
        /// <summary>
        /// Appended from the error reader's callback under its own lock.
        /// </summary>
        readonly StringBuilder errors = new StringBuilder ();
        public readonly Client Client;

        /// <summary>
        /// The game clock stands still unless a time step is given, so that frames do not turn.
        /// </summary>
        public DrawingHost (double timeStep = 0)
        {
            var host = Path.Combine (AppContext.BaseDirectory, "DrawingHost.dll");
            // Runs the dotnet executable named by DOTNET_HOST_PATH when set, otherwise the dotnet
            // found on the path.
            var info = new ProcessStartInfo (Environment.GetEnvironmentVariable ("DOTNET_HOST_PATH") ?? "dotnet") {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // ArgumentList passes each argument as one unsplit item; the time step uses the
            // invariant culture so it always has a decimal point.
            foreach (var argument in new [] { host, "0", "--time-step", timeStep.ToString (CultureInfo.InvariantCulture) })
                info.ArgumentList.Add (argument);
            process = Process.Start (info);
            process.OutputDataReceived += (sender, e) => {
                if (e.Data != null)
                    output.Add (e.Data);
            };
            process.ErrorDataReceived += (sender, e) => {
                // The core's own log lines are no errors.
                if (e.Data != null && !e.Data.StartsWith ("[kRPC] ", StringComparison.Ordinal))
                    lock (errors)
                        errors.AppendLine (e.Data);
            };
            // Reading starts before the first ReadLine, which could otherwise never receive a
            // line.
            process.BeginOutputReadLine ();
            process.BeginErrorReadLine ();
            var listening = ReadLine ();
            Assert.StartsWith ("listening 127.0.0.1:", listening);
            Client = new Client (int.Parse (listening.Substring (listening.LastIndexOf (':') + 1)));
            Assert.Equal (Schema.KRPC.ConnectionResponse.Types.Status.Ok, Client.Connect ("Drawing tests").Status);
        }

        string ReadLine ()
        {
            string line;
            // Waits up to ten seconds; the timeout message includes the error output gathered so
            // far.
            if (!output.TryTake (out line, 10000))
                throw new TimeoutException ("DrawingHost wrote nothing; errors: " + errors);
            return line;
        }

        public void Command (string command)
        {
            process.StandardInput.WriteLine (command);
            // Flushed so the host sees the command at once, not when the buffer fills.
            process.StandardInput.Flush ();
        }

        /// <summary>
        /// What the host draws in the frame after the command is read.
        /// </summary>
        public Drawing Draw ()
        {
            Command ("draw");
            // The first line is the frame header; item lines follow until the literal end line.
            var drawing = new Drawing (ReadLine ());
            string line;
            while ((line = ReadLine ()) != "end")
                drawing.Add (line);
            return drawing;
        }

        /// <summary>
        /// Switches the view, and returns once a whole frame has run in it.
        /// </summary>
        public void ShowMap (bool on)
        {
            Command (on ? "map on" : "map off");
            Drawing drawing;
            // Draws until the host reports the requested view, then until the frame number passes
            // that frame; e.g. if the map first shows at frame 12, it returns after a frame
            // numbered 13 or more, so a full frame ran in the new view.
            do
                drawing = Draw ();
            while (drawing.Map != on);
            var frame = drawing.Frame;
            while (Draw ().Frame <= frame) {
            }
        }

        /// <summary>
        /// Calls a procedure that must succeed, and returns its value.
        /// </summary>
        public ByteString Call (string service, string procedure, params ByteString[] arguments)
        {
            // One call is sent, so its result is Results[0]; a failure is reported with the error
            // in the assertion message.
            var result = Client.Call (service, procedure, arguments).Results [0];
            Assert.True (result.Error == null, procedure + " failed: " + result.Error);
            return result.Value;
        }

        /// <summary>
        /// Calls a procedure that must fail, and returns the name of the exception.
        /// </summary>
        public string Fail (string service, string procedure, params ByteString[] arguments)
        {
            var error = Client.Call (service, procedure, arguments).Results [0].Error;
            Assert.True (error != null, procedure + " did not fail");
            return error.Exception;
        }

        public ulong Add (string procedure, params ByteString[] arguments)
        {
            // Drawing procedures that create an object return its id encoded as a uint64.
            return Wire.ToObject (Call ("Drawing", procedure, arguments));
        }

        public void Set (ulong obj, string member, ByteString value)
        {
            // member must be Class.Property: "Line.Color" becomes the procedure Line_set_Color,
            // with the object id as first argument; without a dot IndexOf gives -1 and Substring
            // throws.
            var dot = member.IndexOf ('.');
            Call ("Drawing", member.Substring (0, dot) + "_set_" + member.Substring (dot + 1), Wire.Object (obj), value);
        }

        public ByteString Get (ulong obj, string member)
        {
            var dot = member.IndexOf ('.');
            // Same naming as Set, e.g. "Line.Color" becomes Line_get_Color.
            return Call ("Drawing", member.Substring (0, dot) + "_get_" + member.Substring (dot + 1), Wire.Object (obj));
        }

        ulong Body (string name)
        {
            // get_Bodies returns a dictionary from encoded body name to body object; Single fails
            // if the name is missing or appears twice.
            var bodies = Schema.KRPC.Dictionary.Parser.ParseFrom (Call ("SpaceCenter", "get_Bodies"));
            return Wire.ToObject (bodies.Entries.Single (entry => Encode.ToString (entry.Key) == name).Value);
        }

        /// <summary>
        /// The reference frame of a body, from the SpaceCenter service as a client gets it.
        /// </summary>
        public ByteString Frame (string body)
        {
            return Call ("SpaceCenter", "CelestialBody_get_ReferenceFrame", Wire.Object (Body (body)));
        }

        public ByteString Orbit (string body)
        {
            return Call ("SpaceCenter", "CelestialBody_get_Orbit", Wire.Object (Body (body)));
        }

        /// <summary>
        /// Stops the host; it must not have logged an error.
        /// </summary>
        public void Dispose ()
        {
            // The client is closed before the host is told to quit; a host still running after ten
            // seconds is killed.
            Client.Dispose ();
            if (!process.HasExited) {
                Command ("quit");
                if (!process.WaitForExit (10000))
                    process.Kill ();
            }
            // The wait without a timeout also waits until the redirected output and error streams
            // are read to their end, so errors is complete before the check below.
            process.WaitForExit ();
            process.Dispose ();
            Assert.True (errors.Length == 0, "DrawingHost logged: " + errors);
        }
    }

    /// <summary>
    /// One renderer (or map node) of the host's draw output.
    /// </summary>
    sealed class Drawn
    {
        /// <summary>
        /// Which fields are set depends on Kind: lines use widths, colours and points; labels text,
        /// colour, position and scale; meshes colour, position and diameter; nodes text, colour,
        /// icon and position.
        /// </summary>
        public string Kind, Name, Text, Icon;
        public int Layer;
        public bool Loop, Dashed;
        public float Width, EndWidth, Scale, Diameter;
        public Vector3 Color, At;
        /// <summary>
        /// Each gradient colour of a line, paired with the number after its @ in the output.
        /// </summary>
        public readonly List<Tuple<Vector3, float>> Colors = new List<Tuple<Vector3, float>> ();
        public readonly List<Vector3> Points = new List<Vector3> ();
    }

    /// <summary>
    /// The host's draw output for one frame.
    /// </summary>
    sealed class Drawing
    {
        /// <summary>
        /// A decimal number, optionally negative, with an optional exponent such as 1.5E-05.
        /// </summary>
        const string number = @"(-?[\d.]+(?:E[-+]\d+)?)";
        static readonly Regex vector = new Regex (@"\(" + number + "," + number + "," + number + @"\)");
        static readonly Regex header = new Regex (@"^frame (\d+) view (\w+)$");
        /// <summary>
        /// Groups are the name, layer, optional loop and dashed flags, start and end widths, the
        /// colour list and the points text.
        /// </summary>
        static readonly Regex line = new Regex (@"^line (\S+) layer (\d+)( loop)?( dashed)? width (\S+)\.\.(\S+) colors (.*) points(.*)$");
        static readonly Regex label = new Regex (@"^label (\S+) layer (\d+) text ""(.*)"" color (\(.*?\)) at (\(.*?\)) scale (\S+)$");
        static readonly Regex mesh = new Regex (@"^mesh (\S+) layer (\d+) color (\(.*?\)) at (\(.*?\)) diameter (\S+)$");
        /// <summary>
        /// A node has no layer; its second group is the caption, and its look is either an icon
        /// number or an image size.
        /// </summary>
        static readonly Regex node = new Regex (@"^node (\S+) caption ""(.*)"" color (\(.*?\)) (icon \d+|image \d+x\d+) at (\(.*?\))$");

        public readonly int Frame;
        public readonly bool Map;
        public readonly List<Drawn> Items = new List<Drawn> ();

        public Drawing (string headerLine)
        {
            var match = header.Match (headerLine);
            Assert.True (match.Success, headerLine);
            Frame = int.Parse (match.Groups [1].Value);
            Map = match.Groups [2].Value == "map";
        }

        public void Add (string text)
        {
            Match match;
            // The kind is the first word of the line; the patterns are tried in turn, and the
            // first match fills the fields.
            var drawn = new Drawn { Kind = text.Substring (0, text.IndexOf (' ')) };
            if ((match = line.Match (text)).Success) {
                drawn.Loop = match.Groups [3].Success;
                drawn.Dashed = match.Groups [4].Success;
                drawn.Width = Float (match.Groups [5].Value);
                drawn.EndWidth = Float (match.Groups [6].Value);
                foreach (var color in match.Groups [7].Value.Split (' '))
                    drawn.Colors.Add (Tuple.Create (Vector (color), Float (color.Substring (color.IndexOf ('@') + 1))));
                // Every bracketed triple in the points text becomes a point, in order.
                foreach (Match point in vector.Matches (match.Groups [8].Value))
                    drawn.Points.Add (Vector (point.Value));
            } else if ((match = label.Match (text)).Success) {
                drawn.Text = match.Groups [3].Value;
                drawn.Color = Vector (match.Groups [4].Value);
                drawn.At = Vector (match.Groups [5].Value);
                drawn.Scale = Float (match.Groups [6].Value);
            } else if ((match = mesh.Match (text)).Success) {
                drawn.Color = Vector (match.Groups [3].Value);
                drawn.At = Vector (match.Groups [4].Value);
                drawn.Diameter = Float (match.Groups [5].Value);
            } else if ((match = node.Match (text)).Success) {
                drawn.Text = match.Groups [2].Value;
                drawn.Color = Vector (match.Groups [3].Value);
                drawn.Icon = match.Groups [4].Value;
                drawn.At = Vector (match.Groups [5].Value);
            } else
                Assert.Fail ("Unexpected draw output: " + text);
            // Group 1 is the name in every pattern; group 2 is the layer except for nodes, where
            // it is the caption.
            drawn.Name = match.Groups [1].Value;
            if (drawn.Kind != "node")
                drawn.Layer = int.Parse (match.Groups [2].Value);
            Items.Add (drawn);
        }

        /// <summary>
        /// The items whose game object has the given name, after "KRPC.Drawing.".
        /// </summary>
        public List<Drawn> Named (string name)
        {
            // Item names carry the prefix, so tests pass only the part after it.
            return Items.Where (x => x.Name == "KRPC.Drawing." + name).ToList ();
        }

        public Drawn Single (string name)
        {
            var items = Named (name);
            // Exactly one item must match; the failure message gives the count found.
            Assert.True (items.Count == 1, items.Count + " items named " + name);
            return items [0];
        }

        static float Float (string text)
        {
            // The invariant culture makes a point the decimal separator whatever the machine's
            // locale.
            return float.Parse (text, CultureInfo.InvariantCulture);
        }

        static Vector3 Vector (string text)
        {
            var match = vector.Match (text);
            Assert.True (match.Success, text);
            return new Vector3 (Float (match.Groups [1].Value), Float (match.Groups [2].Value), Float (match.Groups [3].Value));
        }
    }

    /// <summary>
    /// Encodings of the values that the Drawing and SpaceCenter services take and give.
    /// </summary>
    static class Wire
    {
        /// <summary>
        /// Each value is written with no field tag: doubles and floats at fixed width, bools and
        /// object ids as varints.
        /// </summary>
        public static ByteString Double (double value) => Encode.Write (x => x.WriteDouble (value));
        public static ByteString Float (float value) => Encode.Write (x => x.WriteFloat (value));
        public static ByteString Bool (bool value) => Encode.Write (x => x.WriteBool (value));
        public static ByteString Object (ulong id) => Encode.Write (x => x.WriteUInt64 (id));
        public static ByteString Bytes (byte[] value) => Encode.Write (x => x.WriteBytes (ByteString.CopyFrom (value)));

        /// <summary>
        /// Tuples and lists are schema messages whose items are values already encoded by the
        /// helpers above.
        /// </summary>
        public static ByteString TupleOf (params ByteString[] items)
        {
            var tuple = new Schema.KRPC.Tuple ();
            tuple.Items.Add (items);
            return tuple.ToByteString ();
        }

        public static ByteString List (params ByteString[] items)
        {
            var list = new Schema.KRPC.List ();
            list.Items.Add (items);
            return list.ToByteString ();
        }

        public static ByteString Vector (double x, double y, double z) => TupleOf (Double (x), Double (y), Double (z));
        public static ByteString Quaternion (double x, double y, double z, double w) => TupleOf (Double (x), Double (y), Double (z), Double (w));
        public static ByteString Color (float r, float g, float b) => TupleOf (Float (r), Float (g), Float (b));

        public static ulong ToObject (ByteString value) => value.CreateCodedInput ().ReadUInt64 ();
        /// <summary>
        /// Reads a zigzag-encoded sint32, not a plain int32.
        /// </summary>
        public static int ToInt (ByteString value) => value.CreateCodedInput ().ReadSInt32 ();
        public static bool ToBool (ByteString value) => value.CreateCodedInput ().ReadBool ();

        public static Vector3 ToVector (ByteString value)
        {
            // Items are decoded as doubles and narrowed to float; only the first three are used.
            var items = Schema.KRPC.Tuple.Parser.ParseFrom (value).Items.Select (x => (float)x.CreateCodedInput ().ReadDouble ()).ToArray ();
            return new Vector3 (items [0], items [1], items [2]);
        }
    }

    /// <summary>
    /// The flight view of the host: its camera looks from (0, 0, 1000) with a vertical field of
    /// view of 60 degrees over 1080 pixels. A size of 1 covers a hundredth of the height that the
    /// camera sees at the distance.
    /// </summary>
    static class View
    {
        public static readonly Vector3 Camera = new Vector3 (0f, 0f, 1000f);

        /// <summary>
        /// The visible height at the point's distance d is 2·d·tan(30°); at the origin d is 1000,
        /// giving about 1154.7.
        /// </summary>
        static float Height (Vector3 position) => 2f * Vector3.Distance (Camera, position) * (float)Math.Tan (Math.PI / 6.0);

        /// <summary>
        /// At the origin a size of 1 covers about 11.55 units.
        /// </summary>
        public static float SizeAt (Vector3 position) => 0.01f * Height (position);

        /// <summary>
        /// At the origin one pixel covers about 1154.7 / 1080 ≈ 1.069 units.
        /// </summary>
        public static float PixelSize (Vector3 position) => Height (position) / 1080f;

        public static void Near (Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            // Compares by Euclidean distance, so the tolerance bounds the whole offset, not each
            // axis separately.
            Assert.True (Vector3.Distance (expected, actual) <= tolerance, "expected " + expected + ", got " + actual);
        }

        public static void Near (float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.True (Math.Abs (expected - actual) <= tolerance, "expected " + expected + ", got " + actual);
        }
    }
}
