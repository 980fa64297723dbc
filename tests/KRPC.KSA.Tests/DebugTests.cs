using System;
using System.Linq;
using Google.Protobuf;
using KRPC.Schema.KRPC;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// The debug tools: teleports, resources, duplicating and exploding vehicles, the console
    /// (job J37); streams, waits and the lifetime of objects (J38).
    /// </summary>
    public class DebugTests
    {
        /// <summary>
        /// A circular orbit about the moon has both apsides at the altitude above its radius; a
        /// landing puts the vehicle at the latitude and longitude asked for; a star has no surface.
        /// </summary>
        [Fact]
        public void TeleportsPutTheVehicleInOrbitOrOnTheGround ()
        {
            using var s = new Session ();
            var v = Rpc.O (Rpc.Obj (s, "get_ActiveVehicle"));
            var luna = Rpc.Body (s, "Luna");
            s.Call ("KSA", "Debug_static_SetCircularOrbit", v, Rpc.O (luna), Value.Double (100000));
            var orbit = Rpc.O (Rpc.Obj (s, "Vehicle_get_Orbit", v));
            Assert.Equal (luna, Rpc.Obj (s, "Orbit_get_Body", orbit));
            var radius = Rpc.Double (s, "Body_get_Radius", Rpc.O (luna));
            Assert.Equal (radius + 100000, Rpc.Double (s, "Orbit_get_Apoapsis", orbit), 0);
            Assert.Equal (radius + 100000, Rpc.Double (s, "Orbit_get_Periapsis", orbit), 0);
            var earth = Rpc.O (Rpc.Body (s, "Earth"));
            s.Call ("KSA", "Debug_static_SetLanded", v, earth, Value.Double (10), Value.Double (20));
            var frame = Rpc.O (Rpc.Obj (s, "Body_get_ReferenceFrame", earth));
            var position = s.Call ("KSA", "Vehicle_Position", v, frame);
            Assert.Equal (10, Rpc.Double (s, "Body_LatitudeAtPosition", earth, position, frame), 3);
            Assert.Equal (20, Rpc.Double (s, "Body_LongitudeAtPosition", earth, position, frame), 3);
            Assert.Equal ("ArgumentException", s.Fail ("KSA", "Debug_static_SetLanded", v, Rpc.O (Rpc.Body (s, "Sol")), Value.Double (0), Value.Double (0)).Exception);
        }

        /// <summary>
        /// Position, velocity, rotation and angular velocity given in the planet's non-rotating
        /// frame are read back in it, each leaving the others as they were.
        /// </summary>
        [Fact]
        public void StateTeleportsAreReadBack ()
        {
            using var s = new Session ();
            s.Game.Command ("speed 0");
            var v = Rpc.O (Rpc.Obj (s, "get_ActiveVehicle"));
            var frame = Rpc.O (Rpc.Obj (s, "Body_get_NonRotatingReferenceFrame", Rpc.O (Rpc.Body (s, "Earth"))));
            double[] Read (string member) => Value.ToVector (s.Call ("KSA", "Vehicle_" + member, v, frame));
            var position = new [] { 6.9e6, 1e5, -2e5 };
            var velocity = new [] { 100.0, 7500, 300 };
            s.Call ("KSA", "Debug_static_SetPosition", v, Value.Vector (position), frame);
            s.Call ("KSA", "Debug_static_SetVelocity", v, Value.Vector (velocity), frame);
            var rotation = new [] { 0, 0, Math.Sin (0.3), Math.Cos (0.3) };
            s.Call ("KSA", "Debug_static_SetRotation", v, Value.Vector (rotation), frame);
            s.Call ("KSA", "Debug_static_SetAngularVelocity", v, Value.Vector (0.01, -0.02, 0.03), frame);
            Near (position, Read ("Position"), 1e-3);
            Near (velocity, Read ("Velocity"), 1e-6);
            var read = Read ("Rotation");
            Assert.Equal (1, Math.Abs (read.Zip (rotation, (a, b) => a * b).Sum ()), 6);
            Near (new [] { 0.01, -0.02, 0.03 }, Read ("AngularVelocity"), 1e-9);
        }

        static void Near (double[] expected, double[] actual, double tolerance)
        {
            for (int i = 0; i < expected.Length; i++)
                Assert.True (Math.Abs (expected [i] - actual [i]) <= tolerance, "expected " + string.Join (", ", expected) + ", got " + string.Join (", ", actual));
        }

        /// <summary>
        /// A duplicate is a second vehicle of the new name; emptying its tank and refilling it
        /// leave the original alone; once exploded it is gone from the list and its object is dead.
        /// </summary>
        [Fact]
        public void DuplicateIsEmptiedRefilledAndExploded ()
        {
            using var s = new Session ();
            var v = Rpc.Obj (s, "get_ActiveVehicle");
            var full = Rpc.Float (s, "Vehicle_get_PropellantMass", Rpc.O (v));
            var copy = Rpc.O (Rpc.Obj (s, "Debug_static_DuplicateVehicle", Rpc.O (v), Rpc.S ("Kitty II")));
            Assert.Equal ("Kitty II", Rpc.Str (s, "Vehicle_get_Name", copy));
            Assert.Equal (2, Rpc.Objs (s, "get_Vehicles").Length);
            s.Call ("KSA", "Debug_static_EmptyResources", copy);
            // The tank is empty; the pod's life-support stores are not propellant.
            Assert.True (Rpc.Float (s, "Vehicle_get_PropellantMass", copy) < full);
            Assert.Equal (0, Rpc.Float (s, "Tank_get_FilledFraction", Rpc.O (Rpc.Objs (s, "Vehicle_get_Tanks", copy).Single ())));
            Assert.Equal (full, Rpc.Float (s, "Vehicle_get_PropellantMass", Rpc.O (v)));
            s.Call ("KSA", "Debug_static_FillResources", copy);
            // Every container is full, the scoop's store too.
            Assert.True (Rpc.Float (s, "Vehicle_get_PropellantMass", copy) >= full);
            Assert.Equal (1, Rpc.Float (s, "Tank_get_FilledFraction", Rpc.O (Rpc.Objs (s, "Vehicle_get_Tanks", copy).Single ())));
            s.Call ("KSA", "Debug_static_ExplodeVehicle", copy);
            Assert.Equal (new [] { v }, Rpc.Objs (s, "get_Vehicles"));
            Assert.Equal ("ObjectDestroyedException", s.Fail ("KSA", "Vehicle_get_Name", copy).Exception);
        }

        /// <summary>
        /// The console runs a game command and returns what it printed; it refuses an empty
        /// command and one that the game does not have.
        /// </summary>
        [Fact]
        public void ConsoleRunsCommandsAndRefusesUnknownOnes ()
        {
            using var s = new Session ();
            var output = Value.ToList (s.Call ("KSA", "Debug_static_RunCommand", Rpc.S (" speed  0.5"))).Select (Encode.ToString);
            Assert.Equal (new [] { "Simulation speed: 0.5" }, output);
            Assert.Equal ("ArgumentException", s.Fail ("KSA", "Debug_static_RunCommand", Rpc.S (" ")).Exception);
            var error = s.Fail ("KSA", "Debug_static_RunCommand", Rpc.S ("  purr 4"));
            Assert.Equal ("ArgumentException", error.Exception);
            Assert.Contains ("purr", error.Description);
        }

        /// <summary>
        /// A stream of the game time sends it as it advances, and stops once removed; a stream of
        /// a vehicle's name reports the vehicle destroyed once it has exploded.
        /// </summary>
        [Fact]
        public void StreamsFollowTheGameAndItsObjects ()
        {
            using var s = new Session ();
            var time = new ProcedureCall { Service = "KSA", Procedure = "get_UT" };
            var id = Stream.Parser.ParseFrom (s.Call ("KRPC", "AddStream", time.ToByteString ())).Id;
            var times = Enumerable.Range (0, 3).Select (_ => {
                var result = Next (s.Client).Results.Single ();
                Assert.Equal (id, result.Id);
                return Wire.ToDouble (result.Result.Value);
            }).ToArray ();
            Assert.True (times [0] < times [1] && times [1] < times [2]);
            s.Call ("KRPC", "RemoveStream", Encode.Write (x => x.WriteUInt64 (id)));
            Assert.Equal (new [] { id }, Next (s.Client).Removed);

            var copy = s.Call ("KSA", "Debug_static_DuplicateVehicle", s.Call ("KSA", "get_ActiveVehicle"), Rpc.S ("Kitty II"));
            var name = new ProcedureCall { Service = "KSA", Procedure = "Vehicle_get_Name" };
            name.Arguments.Add (new Argument { Position = 0, Value = copy });
            id = Stream.Parser.ParseFrom (s.Call ("KRPC", "AddStream", name.ToByteString ())).Id;
            Assert.Equal ("Kitty II", Encode.ToString (Next (s.Client).Results.Single (x => x.Id == id).Result.Value));
            s.Call ("KSA", "Debug_static_ExplodeVehicle", copy);
            StreamResult last;
            while ((last = Next (s.Client).Results.Single (x => x.Id == id)).Result.Error == null)
                Assert.Equal ("Kitty II", Encode.ToString (last.Result.Value));
            Assert.Equal ("ObjectDestroyedException", last.Result.Error.Exception);
        }

        /// <summary>
        /// The next stream update that the client receives.
        /// </summary>
        static StreamUpdate Next (Client client)
        {
            while (true) {
                var message = client.Receive ();
                if (message.ContentCase == Message.ContentOneofCase.StreamUpdate)
                    return message.StreamUpdate;
            }
        }
    }
}
