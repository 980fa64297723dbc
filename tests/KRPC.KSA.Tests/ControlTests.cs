using System;
using System.Linq;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// The vehicle's manual controls and its staging.
    /// </summary>
    public class ControlTests
    {
        static ulong Get (Session s, string procedure, ulong instance) =>
            Value.ToObject (s.Call ("KSA", procedure, Value.Object (instance)));

        static ByteString Read (Session s, string procedure, ulong instance) =>
            s.Call ("KSA", procedure, Value.Object (instance));

        /// <summary>
        /// J17: each control reads back what was set, axes independently of each other; the
        /// throttle saturates; with the engine on, the active engine burns propellant and its
        /// thrust is the g-force felt.
        /// </summary>
        [Fact]
        public void ManualControlsReadBackAndDriveTheEngine ()
        {
            using var s = new Session ();
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var control = Get (s, "Vehicle_get_Control", vehicle);
            var c = Value.Object (control);
            s.Call ("KSA", "Control_set_Throttle", c, Value.Float (2));
            Assert.Equal (1f, Wire.ToFloat (Read (s, "Control_get_Throttle", control)));
            s.Call ("KSA", "Control_set_Pitch", c, Encode.SInt32 (1));
            s.Call ("KSA", "Control_set_Yaw", c, Encode.SInt32 (-1));
            s.Call ("KSA", "Control_set_Up", c, Encode.SInt32 (-1));
            s.Call ("KSA", "Control_set_Up", c, Encode.SInt32 (1));
            Assert.Equal (1, Encode.ToSInt32 (Read (s, "Control_get_Pitch", control)));
            Assert.Equal (-1, Encode.ToSInt32 (Read (s, "Control_get_Yaw", control)));
            Assert.Equal (0, Encode.ToSInt32 (Read (s, "Control_get_Roll", control)));
            Assert.Equal (1, Encode.ToSInt32 (Read (s, "Control_get_Up", control)));
            s.Call ("KSA", "Control_set_Pitch", c, Encode.SInt32 (0));
            Assert.Equal (0, Encode.ToSInt32 (Read (s, "Control_get_Pitch", control)));
            Assert.Equal (-1, Encode.ToSInt32 (Read (s, "Control_get_Yaw", control)));
            foreach (var name in new [] { "Pulse", "Stabilization", "RCS", "Lights" }) {
                var before = Wire.ToBool (Read (s, "Control_get_" + name, control));
                s.Call ("KSA", "Control_set_" + name, c, Wire.Bool (!before));
                Assert.True (Wire.ToBool (Read (s, "Control_get_" + name, control)) == !before, name);
                // Setting the same value again keeps it.
                s.Call ("KSA", "Control_set_" + name, c, Wire.Bool (!before));
                Assert.True (Wire.ToBool (Read (s, "Control_get_" + name, control)) == !before, name);
            }

            // The engine, once active, burns propellant at full throttle with the engine on.
            var engine = Value.ToObject (Assert.Single (Value.ToList (Read (s, "Vehicle_get_Engines", vehicle))));
            s.Call ("KSA", "Engine_set_Active", Value.Object (engine), Wire.Bool (true));
            s.Call ("KSA", "Control_set_EngineOn", c, Wire.Bool (true));
            Assert.True (Wire.ToBool (Read (s, "Control_get_EngineOn", control)));
            var propellant = Wire.ToFloat (Read (s, "Vehicle_get_PropellantMass", vehicle));
            s.Run (10);
            Assert.True (Wire.ToFloat (Read (s, "Engine_get_Thrust", engine)) > 0);
            Assert.True (Wire.ToFloat (Read (s, "Vehicle_get_PropellantMass", vehicle)) < propellant);
            // In free fall, only the thrust is felt.
            s.Game.Command ("speed 0");
            var felt = Wire.ToFloat (Read (s, "Engine_get_Thrust", engine)) / Wire.ToFloat (Read (s, "Vehicle_get_Mass", vehicle)) / 9.80665;
            var flight = Get (s, "Vehicle_get_Flight", vehicle);
            Assert.Equal (felt, Wire.ToFloat (Read (s, "Flight_get_GForce", flight)), felt * 0.01);
            s.Call ("KSA", "Control_set_Throttle", c, Value.Float (-1));
            Assert.Equal (0f, Wire.ToFloat (Read (s, "Control_get_Throttle", control)));
        }

        /// <summary>
        /// An axis takes only −1, 0 or +1; a rejected value leaves the axis as it was.
        /// </summary>
        [Fact]
        public void AxisOutsideMinusOneToOneIsRefused ()
        {
            using var s = new Session ();
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var control = Get (s, "Vehicle_get_Control", vehicle);
            s.Call ("KSA", "Control_set_Roll", Value.Object (control), Encode.SInt32 (-1));
            s.Fail ("KSA", "Control_set_Roll", Value.Object (control), Encode.SInt32 (2));
            Assert.Equal (-1, Encode.ToSInt32 (Read (s, "Control_get_Roll", control)));
        }

        /// <summary>
        /// J18: the sequences with their budgets; activating the next sequence starts the engine
        /// and moves the active sequence on; the decoupler's sequence returns the vehicle that
        /// separated, whose staging is then refused as it is not the active vehicle.
        /// </summary>
        [Fact]
        public void StagingFiresSequencesInTurnAndReturnsSeparatedVehicles ()
        {
            using var s = new Session ();
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var control = Get (s, "Vehicle_get_Control", vehicle);
            var sequences = Value.ToList (Read (s, "Vehicle_get_Sequences", vehicle)).Select (Value.ToObject).ToList ();
            var numbers = sequences.Select (x => Encode.ToSInt32 (Read (s, "Sequence_get_Number", x))).ToList ();
            Assert.Equal (numbers.OrderBy (x => x), numbers);
            var first = Encode.ToSInt32 (Read (s, "Control_get_ActiveSequence", control));
            Assert.Equal (numbers [0], first);
            Assert.All (sequences, x => Assert.False (Wire.ToBool (Read (s, "Sequence_get_Activated", x))));

            // The engine's sequence comes first and has a budget.
            var engine = Value.ToObject (Assert.Single (Value.ToList (Read (s, "Vehicle_get_Engines", vehicle))));
            var enginePart = Get (s, "Engine_get_Part", engine);
            Assert.Equal (first, Encode.ToSInt32 (Read (s, "Part_get_Sequence", enginePart)));
            var stage = sequences [0];
            var start = Wire.ToFloat (Read (s, "Sequence_get_StartMass", stage));
            var end = Wire.ToFloat (Read (s, "Sequence_get_EndMass", stage));
            var propellant = Wire.ToFloat (Read (s, "Sequence_get_PropellantMass", stage));
            Assert.True (propellant > 0 && end > 0);
            Assert.Equal (start - propellant, end, 1);
            var isp = Wire.ToFloat (Read (s, "Sequence_get_SpecificImpulse", stage));
            // Tsiolkovsky: Δv = Isp g0 ln (m0 / m1).
            Assert.Equal (isp * 9.80665 * Math.Log (start / end), Wire.ToFloat (Read (s, "Sequence_get_DeltaV", stage)), 0);
            var thrust = Wire.ToFloat (Read (s, "Sequence_get_Thrust", stage));
            Assert.Equal (propellant * isp * 9.80665 / thrust, Wire.ToFloat (Read (s, "Sequence_get_BurnTime", stage)), 1);

            Assert.False (Wire.ToBool (Read (s, "Engine_get_Active", engine)));
            Assert.Empty (Value.ToList (s.Call ("KSA", "Control_ActivateNextSequence", Value.Object (control))));
            Assert.True (Wire.ToBool (Read (s, "Engine_get_Active", engine)));
            Assert.True (Wire.ToBool (Read (s, "Sequence_get_Activated", stage)));
            Assert.Equal (numbers [1], Encode.ToSInt32 (Read (s, "Control_get_ActiveSequence", control)));

            // The decoupler's sequence splits the vehicle; the engine goes with the lower part.
            var separated = Value.ToObject (Assert.Single (Value.ToList (s.Call ("KSA", "Control_ActivateNextSequence", Value.Object (control)))));
            Assert.NotEqual (vehicle, separated);
            Assert.Equal (separated, Get (s, "Part_get_Vehicle", enginePart));
            Assert.Equal (2, Value.ToList (s.Call ("KSA", "get_Vehicles")).Count);
            var other = Get (s, "Vehicle_get_Control", separated);
            var error = s.Fail ("KSA", "Control_ActivateNextSequence", Value.Object (other));
            Assert.Contains ("not the active vehicle", error.Description);
        }
    }
}
