using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// Calls of the game's service shared by the tests of the game, its bodies and its vehicles.
    /// </summary>
    static class Ksa
    {
        public static ByteString Vehicle (Session s) => s.Call ("KSA", "get_ActiveVehicle");

        public static ByteString Body (Session s, string name) => Dictionary (s.Call ("KSA", "get_Bodies")) [name];

        public static ByteString Get (Session s, string type, string property, ByteString instance) =>
            s.Call ("KSA", type + "_get_" + property, instance);

        public static double Double (Session s, string type, string property, ByteString instance) =>
            Wire.ToDouble (Get (s, type, property, instance));

        public static float Float (Session s, string type, string property, ByteString instance) =>
            Wire.ToFloat (Get (s, type, property, instance));

        public static double[] Vector (Session s, string procedure, params ByteString[] arguments) =>
            Value.ToVector (s.Call ("KSA", procedure, arguments));

        /// <summary>
        /// Whether a nullable value is null, which is sent as no bytes.
        /// </summary>
        public static bool IsNull (ByteString value) => value.IsEmpty;

        public static double UT (Session s) => Wire.ToDouble (s.Call ("KSA", "get_UT"));

        /// <summary>
        /// A dictionary with string keys, each value still encoded.
        /// </summary>
        public static Dictionary<string, ByteString> Dictionary (ByteString value) =>
            Schema.KRPC.Dictionary.Parser.ParseFrom (value).Entries.ToDictionary (x => Encode.ToString (x.Key), x => x.Value);

        public static double Length (double[] v) => Math.Sqrt (v.Sum (x => x * x));

        public static void Near (double expected, double actual, double tolerance) =>
            Assert.True (Math.Abs (expected - actual) <= tolerance, "expected " + expected + ", got " + actual);

        public static void Near (double[] expected, double[] actual, double tolerance)
        {
            Assert.Equal (expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Near (expected [i], actual [i], tolerance);
        }

        public static ByteString Quaternion (double x, double y, double z, double w)
        {
            var tuple = new Schema.KRPC.Tuple ();
            foreach (var item in new [] { x, y, z, w })
                tuple.Items.Add (Value.Double (item));
            return tuple.ToByteString ();
        }
    }

    public class KsaGameTests
    {
        /// <summary>
        /// J1: the controlled vehicle, the vehicles, the roster and the rules; switching control
        /// to another vehicle, and refusing a kitten that is not on EVA.
        /// </summary>
        [Fact]
        public void ActiveVehicleListsAndRules ()
        {
            using var s = new Session ();
            var vehicle = Ksa.Vehicle (s);
            Assert.False (Ksa.IsNull (vehicle));
            Assert.Equal (vehicle, Assert.Single (Value.ToList (s.Call ("KSA", "get_Vehicles"))));
            Assert.True (Ksa.IsNull (s.Call ("KSA", "get_ActiveKitten")));
            var kittens = Ksa.Dictionary (s.Call ("KSA", "get_Kittens"));
            Assert.Equal (new [] { "Mittens", "Socks", "Tigger", "Whiskers" }, kittens.Keys.OrderBy (x => x, StringComparer.Ordinal));
            Assert.True (Wire.ToBool (s.Call ("KSA", "get_LifeSupportEnabled")));
            Assert.True (Wire.ToBool (s.Call ("KSA", "get_RadiationEnabled")));

            var copy = s.Call ("KSA", "Debug_static_DuplicateVehicle", vehicle, Encode.String ("Kitty II"));
            Assert.Equal (2, Value.ToList (s.Call ("KSA", "get_Vehicles")).Count);
            s.Call ("KSA", "set_ActiveVehicle", copy);
            Assert.Equal (copy, Ksa.Vehicle (s));
            Assert.Contains ("not on EVA", s.Fail ("KSA", "set_ActiveKitten", kittens ["Socks"]).Description);
            Assert.Equal (copy, Ksa.Vehicle (s));
        }

        /// <summary>
        /// J2: the clock runs at the speed that is set; a warp returns once the time is reached
        /// and restores the speed, or once another client sets a speed, which stops it; a negative
        /// speed, or a target in the past, changes nothing.
        /// </summary>
        [Fact]
        public void TimeRunsAtTheSpeedSetAndWarpsToATime ()
        {
            using var s = new Session ();
            s.Call ("KSA", "set_SimulationSpeed", Value.Float (4));
            Assert.Equal (4f, Wire.ToFloat (s.Call ("KSA", "get_SimulationSpeed")));
            var before = Ksa.UT (s);
            s.Run (30);
            // 30 frames of 1/60 s at speed 4, at least.
            Assert.True (Ksa.UT (s) - before >= 2 - 1e-9);

            var target = Ksa.UT (s) + 5000;
            s.Call ("KSA", "WarpTo", Value.Double (target));
            Assert.True (Ksa.UT (s) >= target);
            Assert.Equal (4f, Wire.ToFloat (s.Call ("KSA", "get_SimulationSpeed")));
            var now = Ksa.UT (s);
            s.Call ("KSA", "WarpTo", Value.Double (now - 100));
            Assert.True (Ksa.UT (s) < now + 100);

            // A speed set by another client while a warp runs stops the warp, which then returns.
            var far = Ksa.UT (s) + 1e9;
            var request = new Schema.KRPC.Request ();
            request.Calls.Add (new Schema.KRPC.ProcedureCall { Service = "KSA", Procedure = "WarpTo", Arguments = { new Schema.KRPC.Argument { Position = 0, Value = Value.Double (far) } } });
            s.Client.Send (new Schema.KRPC.Message { Request = request });
            s.Run (2);
            var port = ((System.Net.IPEndPoint)((System.Net.Sockets.NetworkStream)s.Client.Stream).Socket.RemoteEndPoint).Port;
            using (var other = new Client (port)) {
                Assert.Equal (Schema.KRPC.ConnectionResponse.Types.Status.Ok, other.Connect ("Other").Status);
                Wire.Call (other, "KSA", "set_SimulationSpeed", Value.Float (3));
            }
            Assert.Null (s.Client.Receive ().Response.Results [0].Error);
            Assert.True (Ksa.UT (s) < far);
            Assert.Equal (3f, Wire.ToFloat (s.Call ("KSA", "get_SimulationSpeed")));

            s.Fail ("KSA", "set_SimulationSpeed", Value.Float (-1));
            s.Fail ("KSA", "set_SimulationSpeed", Value.Float (float.NaN));
            Assert.Equal (3f, Wire.ToFloat (s.Call ("KSA", "get_SimulationSpeed")));
        }

        /// <summary>
        /// J3: a save is written, found and loaded back over a changed game; a missing save is
        /// refused, as are a bad name and a save that fails to load. The designs list the game's and the player's (one name once, kittens left out),
        /// and a design's figures are those of the vehicle built from it.
        /// </summary>
        [Fact]
        public void SavesAndVehicleDesigns ()
        {
            using var s = new Session ();
            var vehicle = Ksa.Vehicle (s);
            Assert.False (Wire.ToBool (s.Call ("KSA", "SaveExists", Encode.String ("quick"))));
            s.Call ("KSA", "Save", Encode.String ("quick"));
            Assert.True (Wire.ToBool (s.Call ("KSA", "SaveExists", Encode.String ("quick"))));
            s.Call ("KSA", "Vehicle_set_Name", vehicle, Encode.String ("Renamed"));
            s.Call ("KSA", "Load", Encode.String ("quick"));
            var loaded = Ksa.Vehicle (s);
            Assert.Equal ("Kitty I", Encode.ToString (Ksa.Get (s, "Vehicle", "Name", loaded)));
            Assert.Contains ("not found", s.Fail ("KSA", "Load", Encode.String ("missing")).Description);
            Assert.Contains ("Failed to write", s.Fail ("KSA", "Save", Encode.String ("a/b")).Description);
            File.WriteAllText (Path.Combine (s.Game.Documents, "Saves", "broken.sav"), "time|never\n");
            Assert.Contains ("Failed to load save", s.Fail ("KSA", "Load", Encode.String ("broken")).Description);

            var folder = Path.Combine (s.Game.Documents, "Vehicles");
            Directory.CreateDirectory (folder);
            File.WriteAllText (Path.Combine (folder, "Probe.vehicle"), "part pod -1\n");
            File.WriteAllText (Path.Combine (folder, "Kitty.vehicle"), "part pod -1\n");
            File.WriteAllText (Path.Combine (folder, "Cat.vehicle"), "part kitten -1\ncharacter Cat\n");
            var designs = Ksa.Dictionary (s.Call ("KSA", "get_VehicleDesigns"));
            Assert.Equal (new [] { "Kitty", "Lander", "Probe" }, designs.Keys.OrderBy (x => x, StringComparer.Ordinal));
            Assert.True (Wire.ToBool (Ksa.Get (s, "VehicleDesign", "IsDefault", designs ["Kitty"])));
            Assert.False (Wire.ToBool (Ksa.Get (s, "VehicleDesign", "IsDefault", designs ["Probe"])));
            Assert.Equal (1, Encode.ToSInt32 (Ksa.Get (s, "VehicleDesign", "PartCount", designs ["Probe"])));
            File.Delete (Path.Combine (folder, "Probe.vehicle"));
            Assert.Contains ("no longer exists", s.Fail ("KSA", "VehicleDesign_get_PartCount", designs ["Probe"]).Description);
            var kitty = designs ["Kitty"];
            Assert.Equal (Value.ToList (Ksa.Get (s, "Vehicle", "Parts", loaded)).Count, Encode.ToSInt32 (Ksa.Get (s, "VehicleDesign", "PartCount", kitty)));
            Assert.Equal (Ksa.Float (s, "Vehicle", "DryMass", loaded), Ksa.Float (s, "VehicleDesign", "DryMass", kitty));
            // The design has every container full, the vehicle has used a little of its supplies.
            var mass = Ksa.Float (s, "Vehicle", "Mass", loaded);
            Ksa.Near (mass, Ksa.Float (s, "VehicleDesign", "Mass", kitty), 1e-4 * mass);
            var deltaV = Ksa.Float (s, "Vehicle", "DeltaV", loaded);
            Ksa.Near (deltaV, Ksa.Float (s, "VehicleDesign", "DeltaV", kitty), 1e-3 * deltaV);
        }

        /// <summary>
        /// J4: messages are shown on screen; a screenshot returns the path of a new, complete image
        /// in the game's screenshot folder, at the scale asked for; a scale out of range is refused.
        /// </summary>
        [Fact]
        public void MessagesAndScreenshots ()
        {
            using var s = new Session ();
            s.Call ("KSA", "ShowMessage", Encode.String ("Hello"), Value.Float (2), Wire.Bool (false));
            s.Call ("KSA", "ShowMessage", Encode.String ("Careful"), Value.Float (2), Wire.Bool (true));
            Assert.Contains ("warning \"Careful\"", s.Game.Print ());

            var first = Encode.ToString (s.Call ("KSA", "TakeScreenshot", Encode.SInt32 (1), Wire.Bool (false)));
            var second = Encode.ToString (s.Call ("KSA", "TakeScreenshot", Encode.SInt32 (2), Wire.Bool (true)));
            Assert.NotEqual (first, second);
            Assert.Equal (Path.Combine (s.Game.Documents, "Screenshots"), Path.GetDirectoryName (second));
            Assert.EndsWith ("_ui.png", second);
            // The width is in the image header, at bytes 16 to 19.
            int Width (string path) {
                var bytes = File.ReadAllBytes (path);
                return bytes [16] << 24 | bytes [17] << 16 | bytes [18] << 8 | bytes [19];
            }
            Assert.Equal (2 * Width (first), Width (second));
            s.Fail ("KSA", "TakeScreenshot", Encode.SInt32 (0), Wire.Bool (false));
            s.Fail ("KSA", "TakeScreenshot", Encode.SInt32 (9), Wire.Bool (false));
        }

        /// <summary>
        /// J5: a ray cast at the vehicle from outside hits one of its parts in front of the start;
        /// a ray cast away from it hits nothing; a zero direction is refused.
        /// </summary>
        [Fact]
        public void RaycastHitsTheVehiclesParts ()
        {
            using var s = new Session ();
            var vehicle = Ksa.Vehicle (s);
            var frame = Ksa.Get (s, "Vehicle", "ReferenceFrame", vehicle);
            s.Game.Command ("speed 0");
            var start = Value.Vector (100, 0, 0);
            var distance = Wire.ToDouble (s.Call ("KSA", "RaycastDistance", start, Value.Vector (-1, 0, 0), frame));
            Assert.True (distance > 0 && distance < 100, "distance " + distance);
            var part = s.Call ("KSA", "RaycastPart", start, Value.Vector (-1, 0, 0), frame);
            Assert.Contains (part, Value.ToList (Ksa.Get (s, "Vehicle", "Parts", vehicle)));
            // The same ray given in another frame hits at the same distance.
            var earth = Ksa.Get (s, "Body", "NonRotatingReferenceFrame", Ksa.Body (s, "Earth"));
            var startEarth = s.Call ("KSA", "TransformPosition", start, frame, earth);
            var directionEarth = s.Call ("KSA", "TransformDirection", Value.Vector (-1, 0, 0), frame, earth);
            Ksa.Near (distance, Wire.ToDouble (s.Call ("KSA", "RaycastDistance", startEarth, directionEarth, earth)), 1e-3);

            Assert.True (double.IsPositiveInfinity (Wire.ToDouble (s.Call ("KSA", "RaycastDistance", start, Value.Vector (1, 0, 0), frame))));
            Assert.True (Ksa.IsNull (s.Call ("KSA", "RaycastPart", start, Value.Vector (1, 0, 0), frame)));
            s.Fail ("KSA", "RaycastDistance", start, Value.Vector (0, 0, 0), frame);
        }

        /// <summary>
        /// J6: transforms between the frames of bodies and vehicles agree with the objects'
        /// own positions and velocities; relative and hybrid frames take their parts from the
        /// frames they are made from; a rotation converted there and back is unchanged.
        /// </summary>
        [Fact]
        public void ReferenceFramesAndTransforms ()
        {
            using var s = new Session ();
            var vehicle = Ksa.Vehicle (s);
            var earth = Ksa.Body (s, "Earth");
            var rotating = Ksa.Get (s, "Body", "ReferenceFrame", earth);
            var inertial = Ksa.Get (s, "Body", "NonRotatingReferenceFrame", earth);
            var own = Ksa.Get (s, "Vehicle", "ReferenceFrame", vehicle);
            var surface = Ksa.Get (s, "Vehicle", "SurfaceReferenceFrame", vehicle);
            var orbital = Ksa.Get (s, "Vehicle", "OrbitalReferenceFrame", vehicle);
            s.Game.Command ("speed 0");

            var position = Ksa.Vector (s, "Vehicle_Position", vehicle, inertial);
            Ksa.Near (position, Ksa.Vector (s, "TransformPosition", Value.Vector (0, 0, 0), own, inertial), 1e-3);
            foreach (var frame in new [] { own, surface, orbital })
                Ksa.Near (new double [3], Ksa.Vector (s, "TransformPosition", Value.Vector (position), inertial, frame), 1e-3);
            // The body's centre is straight down in the surface frame; prograde is x in the orbital frame.
            Ksa.Near (-Ksa.Length (position), Ksa.Vector (s, "TransformPosition", Value.Vector (0, 0, 0), inertial, surface) [2], 1e-3);
            var velocity = Ksa.Vector (s, "Vehicle_Velocity", vehicle, inertial);
            Ksa.Near (new [] { Ksa.Length (velocity), 0, 0 }, Ksa.Vector (s, "TransformDirection", Value.Vector (velocity), inertial, orbital), 1e-6);

            // A point at rest in the rotating frame moves by ω × r in the inertial frame.
            var spin = Ksa.Vector (s, "Body_AngularVelocity", earth, inertial);
            var at = Ksa.Vector (s, "TransformPosition", Value.Vector (position), inertial, rotating);
            var moving = Ksa.Vector (s, "TransformVelocity", Value.Vector (at), Value.Vector (0, 0, 0), rotating, inertial);
            var expected = new [] { spin [1] * position [2] - spin [2] * position [1], spin [2] * position [0] - spin [0] * position [2], spin [0] * position [1] - spin [1] * position [0] };
            Ksa.Near (expected, moving, 1e-6);

            // A frame 10 m along the x axis of the vehicle's frame, turned a quarter about z.
            var half = Math.Sqrt (0.5);
            var relative = s.Call ("KSA", "ReferenceFrame_static_CreateRelative", own, Value.Vector (10, 0, 0),
                Ksa.Quaternion (0, 0, half, half), Value.Vector (0, 0, 0), Value.Vector (0, 0, 0));
            Ksa.Near (new [] { 10.0, 1, 0 }, Ksa.Vector (s, "TransformPosition", Value.Vector (1, 0, 0), relative, own), 1e-6);
            Ksa.Near (new [] { 0.0, 1, 0 }, Ksa.Vector (s, "TransformDirection", Value.Vector (1, 0, 0), relative, own), 1e-9);
            var rotation = Ksa.Quaternion (0.1, 0.2, 0.3, 0.9);
            var there = s.Call ("KSA", "TransformRotation", rotation, relative, rotating);
            var back = Ksa.Vector (s, "TransformRotation", there, rotating, relative);
            var unit = Value.ToVector (rotation).Select (x => x / Ksa.Length (Value.ToVector (rotation))).ToArray ();
            Assert.True (Math.Abs (unit.Zip (back, (a, b) => a * b).Sum ()) > 1 - 1e-9);

            // With only a position frame, a hybrid frame is that frame.
            var same = s.Call ("KSA", "ReferenceFrame_static_CreateHybrid", orbital);
            Ksa.Near (Ksa.Vector (s, "Body_Velocity", earth, orbital), Ksa.Vector (s, "Body_Velocity", earth, same), 1e-6);
            // Origin and velocity of the vehicle, axes of the body.
            var hybrid = s.Call ("KSA", "ReferenceFrame_static_CreateHybrid", own, inertial, own, inertial);
            Ksa.Near (new double [3], Ksa.Vector (s, "Vehicle_Velocity", vehicle, hybrid), 1e-6);
            Ksa.Near (Ksa.Vector (s, "Body_Rotation", earth, inertial), Ksa.Vector (s, "Body_Rotation", earth, hybrid), 1e-12);
            Ksa.Near (Ksa.Vector (s, "TransformDirection", Value.Vector (1, 2, 3), rotating, inertial),
                Ksa.Vector (s, "TransformDirection", Value.Vector (1, 2, 3), rotating, hybrid), 1e-9);
        }
    }
}
