/*
 * Exercises the KSA service's part procedures against a running game, with a fresh Session, and so
 * a fresh game and client, for each test. Reads go through Read, which puts the instance first as
 * an encoded object id and passes any extra arguments after it. The small helpers decode the
 * returned bytes into ids, lists of ids, booleans, floats, signed ints and strings. Objects are
 * compared only by their ulong ids, with 0 meaning none, so tests can check tree links, ownership
 * and identity across different procedures. Setters and actions are sent with s.Call directly, and
 * expected failures go through Session.Fail, checked by words in the error description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// The vehicle's parts, their resources and their modules: engines, gimbals, RCS, tanks,
    /// fuel links, decouplers, docking ports, parachutes, deployables, lights and scoops.
    /// </summary>
    public class PartTests
    {
        /// <summary>
        /// The call always goes to the KSA service, with the instance id as the first argument, so
        /// procedures taking a reference frame or a pressure receive it second.
        /// </summary>
        static ByteString Read (Session s, string procedure, ulong instance, params ByteString[] arguments) =>
            s.Call ("KSA", procedure, new [] { Value.Object (instance) }.Concat (arguments).ToArray ());

        /// <summary>
        /// An object, or 0 for none (which comes as an empty value).
        /// </summary>
        static ulong Get (Session s, string procedure, ulong instance) =>
            Read (s, procedure, instance) is var value && value.IsEmpty ? 0 : Value.ToObject (value);

        /// <summary>
        /// Each list item is decoded as an object id; an empty list gives an empty List, and items
        /// are not checked for the 0 id.
        /// </summary>
        static List<ulong> List (Session s, string procedure, ulong instance) =>
            Value.ToList (Read (s, procedure, instance)).Select (Value.ToObject).ToList ();

        static bool Bool (Session s, string procedure, ulong instance) => Wire.ToBool (Read (s, procedure, instance));

        /// <summary>
        /// Unlike the other readers, this passes extra arguments through, for procedures such as
        /// thrust or impulse at a given pressure.
        /// </summary>
        static float Float (Session s, string procedure, ulong instance, params ByteString[] arguments) =>
            Wire.ToFloat (Read (s, procedure, instance, arguments));

        /// <summary>
        /// Enum values come back as signed 32-bit ints, so tests compare them as plain ints.
        /// </summary>
        static int Enum (Session s, string procedure, ulong instance) => Encode.ToSInt32 (Read (s, procedure, instance));

        static string Name (Session s, ulong part) => Encode.ToString (Read (s, "Part_get_Name", part));

        /// <summary>
        /// The active vehicle is a service-level getter with no instance argument, so it bypasses
        /// Read.
        /// </summary>
        static ulong Vehicle (Session s) => Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));

        /// <summary>
        /// J22: the parts form one tree from the root, each in the vehicle; a part's mass is its
        /// dry mass and its resources, which add up to the vehicle's; parts are stacked apart;
        /// a highlight reads back.
        /// </summary>
        [Fact]
        public void PartsFormATreeWithMassesAndResources ()
        {
            // Each test opens its own Session, with its own port, game and client, and disposes it
            // at the end of the method through using.
            using var s = new Session ();
            var vehicle = Vehicle (s);
            var parts = List (s, "Vehicle_get_Parts", vehicle);
            var root = Get (s, "Vehicle_get_RootPart", vehicle);
            // The root is the part without a parent, which Get reports as 0 because the result is
            // empty.
            Assert.Equal (0ul, Get (s, "Part_get_Parent", root));
            // Walking the children from the root reaches every part once.
            var reached = new List<ulong> ();
            // This is a breadth-first walk from the root. A part reached twice, or a part not
            // reachable, makes the sorted comparison after the loop fail.
            var queue = new Queue<ulong> (new [] { root });
            while (queue.Count > 0) {
                var part = queue.Dequeue ();
                reached.Add (part);
                Assert.Equal (vehicle, Get (s, "Part_get_Vehicle", part));
                foreach (var child in List (s, "Part_get_Children", part)) {
                    // The parent link is checked in both directions: each child must name the part
                    // that listed it as its parent.
                    Assert.Equal (part, Get (s, "Part_get_Parent", child));
                    queue.Enqueue (child);
                }
            }
            // Sorting both sides compares the parts with their multiplicity, whatever order Parts
            // and the walk produce; a duplicate reached through two parents would add an extra
            // entry.
            Assert.Equal (parts.OrderBy (x => x), reached.OrderBy (x => x));
            // PartsWithName takes the name as an extra encoded string and must match exactly one
            // part.
            var tank = Assert.Single (Value.ToList (Read (s, "Vehicle_PartsWithName", vehicle, Encode.String ("tank"))).Select (Value.ToObject));
            Assert.Equal ("tank", Name (s, tank));
            Assert.False (string.IsNullOrEmpty (Encode.ToString (Read (s, "Part_get_Title", tank))));

            // Masses: the tank's resources are its propellants, within their capacity.
            var resources = List (s, "Part_get_Resources", tank);
            Assert.NotEmpty (resources);
            var amounts = resources.Sum (x => Float (s, "Resource_get_Amount", x));
            // The 1.0001 factor lets an amount sit a float rounding above its max; for example, a
            // max of 1000 accepts amounts up to 1000.1.
            Assert.All (resources, x => Assert.True (Float (s, "Resource_get_Amount", x) <= Float (s, "Resource_get_Max", x) * 1.0001f));
            // Precision 0 rounds both sides to whole units before comparing: a dry mass of 500.2
            // plus 999.6 of resources gives 1499.8, which matches a part mass of 1500.3 because
            // both round to 1500.
            Assert.Equal (Float (s, "Part_get_DryMass", tank) + amounts, Float (s, "Part_get_Mass", tank), 0);
            var total = parts.Sum (x => Float (s, "Part_get_Mass", x));
            // A float sum over many parts can drift a little from the vehicle's own total, so this
            // comparison is also made in whole units.
            Assert.Equal (Float (s, "Vehicle_get_Mass", vehicle), total, 0);
            var names = List (s, "Vehicle_get_Resources", vehicle).Select (x => Encode.ToString (Read (s, "Resource_get_Name", x))).ToList ();
            // Each resource name in the tank must appear among the vehicle's resource names.
            Assert.All (resources, x => Assert.Contains (Encode.ToString (Read (s, "Resource_get_Name", x)), names));

            // Each part is somewhere else along the vehicle; a part moves with the vehicle.
            var frame = Value.Object (Get (s, "Vehicle_get_ReferenceFrame", vehicle));
            // Positions are read in the vehicle's own reference frame, passed as an encoded object
            // after the part.
            var positions = parts.Select (x => Value.ToVector (Read (s, "Part_Position", x, frame))).ToList ();
            // Each position is rounded to 3 decimals and joined into a string key, so parts whose
            // coordinates round alike count as the same place. The number of distinct keys must
            // equal the number of parts.
            Assert.Equal (parts.Count, positions.Select (x => string.Join (",", x.Select (y => Math.Round (y, 3)))).Distinct ().Count ());
            // Only the length of the rotation is checked: four components.
            Assert.Equal (4, Value.ToVector (Read (s, "Part_Rotation", tank, frame)).Length);
            // The vehicle's frame moves and turns with it, so its parts are still in it.
            Assert.All (parts, x => Assert.All (Value.ToVector (Read (s, "Part_Velocity", x, frame)), v => Assert.Equal (0, v, 6)));

            s.Call ("KSA", "Part_set_Highlight", Value.Object (tank), Encode.SInt32 (3));
            Assert.Equal (3, Enum (s, "Part_get_Highlight", tank));
            // The rejected value must leave the earlier setting in place, which the next read
            // confirms.
            s.Fail ("KSA", "Part_set_Highlight", Value.Object (tank), Encode.SInt32 (9));
            Assert.Equal (3, Enum (s, "Part_get_Highlight", tank));
        }

        /// <summary>
        /// J23: the engine and its gimbal: active once switched on, with its propellants; it gives
        /// more thrust and impulse in vacuum than at sea level; its gimbal is active with it; the
        /// pod's RCS switches off and on.
        /// </summary>
        [Fact]
        public void EnginesGimbalsAndRcsSwitchAndReportPerformance ()
        {
            using var s = new Session ();
            var vehicle = Vehicle (s);
            // The vehicle has exactly one engine, and Engine_get_Part and Part_get_Engine must
            // lead back to each other.
            var engine = Assert.Single (List (s, "Vehicle_get_Engines", vehicle));
            var part = Get (s, "Engine_get_Part", engine);
            Assert.Equal (engine, Get (s, "Part_get_Engine", part));
            var gimbal = Assert.Single (List (s, "Engine_get_Gimbals", engine));
            // The gimbal is reached both from the engine and from its part, and both routes must
            // give the same single id.
            Assert.Equal (gimbal, Assert.Single (List (s, "Part_get_Gimbals", part)));
            Assert.False (Bool (s, "Engine_get_Active", engine));
            Assert.False (Bool (s, "Gimbal_get_Active", gimbal));
            // Before activation, available thrust must be exactly 0, compared without tolerance.
            Assert.Equal (0f, Float (s, "Engine_get_AvailableThrust", engine));
            Assert.NotEmpty (Value.ToList (Read (s, "Engine_get_Propellants", engine)));
            Assert.True (Bool (s, "Engine_get_HasPropellant", engine));
            Assert.False (Bool (s, "Engine_get_Solid", engine));
            // This engine is not solid, so asking for its grain mass must fail rather than return
            // a value.
            s.Fail ("KSA", "Engine_get_GrainMass", Value.Object (engine));

            // Activating the engine must also activate its gimbal, as the next two reads check.
            s.Call ("KSA", "Engine_set_Active", Value.Object (engine), Wire.Bool (true));
            Assert.True (Bool (s, "Engine_get_Active", engine));
            Assert.True (Bool (s, "Gimbal_get_Active", gimbal));
            // A pressure of 0 gives the vacuum thrust, which must match MaxVacuumThrust to whole
            // units.
            var vacuum = Float (s, "Engine_AvailableThrustAt", engine, Value.Float (0));
            Assert.Equal (Float (s, "Engine_get_MaxVacuumThrust", engine), vacuum, 0);
            // In orbit there is no air, so the engine gives its vacuum thrust.
            Assert.Equal (vacuum, Float (s, "Engine_get_AvailableThrust", engine), 0);
            Assert.Equal (vacuum, Float (s, "Engine_get_MaxThrust", engine), 0);
            // 101325 Pa is standard sea-level pressure, and thrust there must be strictly below
            // the vacuum value.
            Assert.True (Float (s, "Engine_AvailableThrustAt", engine, Value.Float (101325)) < vacuum);
            var isp = Float (s, "Engine_SpecificImpulseAt", engine, Value.Float (0));
            // Precision 1 compares to one decimal place; for example, 310.04 and 310.01 both round
            // to 310.0.
            Assert.Equal (isp, Float (s, "Engine_get_SpecificImpulse", engine), 1);
            // Specific impulse must also be strictly lower at sea-level pressure than in vacuum.
            Assert.True (Float (s, "Engine_SpecificImpulseAt", engine, Value.Float (101325)) < isp);
            // Not firing: no throttle.
            Assert.Equal (0f, Float (s, "Engine_get_Thrust", engine));
            var limit = Float (s, "Gimbal_get_MaxAngleY", gimbal);
            Assert.True (limit > 0 && Float (s, "Gimbal_get_MaxAngleZ", gimbal) > 0);
            // The gimbal's current Y angle must lie within the symmetric range set by its Y limit.
            Assert.InRange (Float (s, "Gimbal_get_AngleY", gimbal), -limit, limit);
            Assert.Equal (4, Value.ToVector (Read (s, "Gimbal_Rotation", gimbal, Value.Object (Get (s, "Vehicle_get_ReferenceFrame", vehicle)))).Length);
            s.Call ("KSA", "Engine_set_Active", Value.Object (engine), Wire.Bool (false));
            // Switching the engine off must switch its gimbal off too.
            Assert.False (Bool (s, "Gimbal_get_Active", gimbal));

            var rcs = Assert.Single (List (s, "Vehicle_get_RCS", vehicle));
            var active = Bool (s, "RCS_get_Active", rcs);
            // RCS is flipped from whatever state it starts in and then restored, so the test holds
            // whether the pod begins with RCS on or off.
            s.Call ("KSA", "RCS_set_Active", Value.Object (rcs), Wire.Bool (!active));
            Assert.Equal (!active, Bool (s, "RCS_get_Active", rcs));
            s.Call ("KSA", "RCS_set_Active", Value.Object (rcs), Wire.Bool (active));
            Assert.Equal (active, Bool (s, "RCS_get_Active", rcs));
        }

        /// <summary>
        /// J24: the tank is full; the engine is fed through the fuel link from the tank, so with
        /// the link disabled, or the tank's propellant use off, it has no propellant; the flow
        /// and transfer mode read back.
        /// </summary>
        [Fact]
        public void TanksAndFuelLinksFeedTheEngine ()
        {
            using var s = new Session ();
            var vehicle = Vehicle (s);
            var tank = Assert.Single (List (s, "Vehicle_get_Tanks", vehicle));
            var tankPart = Get (s, "Tank_get_Part", tank);
            Assert.Equal (tank, Assert.Single (List (s, "Part_get_Tanks", tankPart)));
            Assert.True (Float (s, "Tank_get_Volume", tank) > 0 && Float (s, "Tank_get_RatedPressure", tank) > 0);
            // A filled fraction within 0.01 of 1 allows for float rounding.
            Assert.InRange (Float (s, "Tank_get_FilledFraction", tank), 0.99f, 1.01f);
            var engine = Assert.Single (List (s, "Vehicle_get_Engines", vehicle));
            var link = Assert.Single (List (s, "Vehicle_get_FuelLinks", vehicle));
            Assert.Equal (tankPart, Get (s, "FuelLink_get_PartA", link));
            // The single fuel link runs from the tank's part as PartA to the engine's part as
            // PartB.
            Assert.Equal (Get (s, "Engine_get_Part", engine), Get (s, "FuelLink_get_PartB", link));
            Assert.True (Bool (s, "FuelLink_get_Enabled", link));
            Assert.True (Bool (s, "Engine_get_HasPropellant", engine));

            s.Call ("KSA", "FuelLink_set_Enabled", Value.Object (link), Wire.Bool (false));
            Assert.False (Bool (s, "FuelLink_get_Enabled", link));
            // With the link disabled the engine has no propellant, so the tank reaches the engine
            // through this link.
            Assert.False (Bool (s, "Engine_get_HasPropellant", engine));
            s.Call ("KSA", "FuelLink_set_Enabled", Value.Object (link), Wire.Bool (true));
            s.Call ("KSA", "FuelLink_set_Flow", Value.Object (link), Encode.SInt32 (1));
            Assert.Equal (1, Enum (s, "FuelLink_get_Flow", link));
            // With flow set to 1 the engine has no propellant, even though the link is enabled
            // again.
            Assert.False (Bool (s, "Engine_get_HasPropellant", engine));
            s.Call ("KSA", "FuelLink_set_Flow", Value.Object (link), Encode.SInt32 (2));
            // Flow 2 restores propellant, and the link stays at 2 for the rest of the test.
            Assert.True (Bool (s, "Engine_get_HasPropellant", engine));
            // A flow value the setter does not accept must fail.
            s.Fail ("KSA", "FuelLink_set_Flow", Value.Object (link), Encode.SInt32 (3));

            s.Call ("KSA", "Tank_set_PropellantUseEnabled", Value.Object (tank), Wire.Bool (false));
            Assert.False (Bool (s, "Tank_get_PropellantUseEnabled", tank));
            // Turning off the tank's propellant use has the same effect as disabling the link, and
            // turning it back on restores propellant.
            Assert.False (Bool (s, "Engine_get_HasPropellant", engine));
            s.Call ("KSA", "Tank_set_PropellantUseEnabled", Value.Object (tank), Wire.Bool (true));
            Assert.True (Bool (s, "Engine_get_HasPropellant", engine));

            s.Call ("KSA", "Tank_set_TransferMode", Value.Object (tank), Encode.SInt32 (2));
            Assert.Equal (2, Enum (s, "Tank_get_TransferMode", tank));
            s.Call ("KSA", "Tank_set_TransferMode", Value.Object (tank), Encode.SInt32 (0));
            Assert.Equal (0, Enum (s, "Tank_get_TransferMode", tank));
            // Transfer mode round-trips 2 and 0, and the value 7 must be rejected.
            s.Fail ("KSA", "Tank_set_TransferMode", Value.Object (tank), Encode.SInt32 (7));
        }

        /// <summary>
        /// J25: the decoupler fires once, returning the lower stage as a vehicle of its own, which
        /// takes the tank, engine and fuel link with it; the parachute arms and is cut; the
        /// undocked port can neither undock nor open its hatch.
        /// </summary>
        [Fact]
        public void DecouplersParachutesAndDockingPorts ()
        {
            using var s = new Session ();
            var vehicle = Vehicle (s);
            var parts = List (s, "Vehicle_get_Parts", vehicle);
            var decoupler = Assert.Single (List (s, "Vehicle_get_Decouplers", vehicle));
            // d keeps the encoded decoupler id for both Decouple calls.
            var d = Value.Object (decoupler);
            Assert.True (Bool (s, "Decoupler_get_Enabled", decoupler));
            Assert.False (Bool (s, "Decoupler_get_Decoupled", decoupler));
            // Decouple returns a list of new vehicle ids; exactly one is expected, the stage that
            // separates.
            var stage = Value.ToObject (Assert.Single (Value.ToList (s.Call ("KSA", "Decoupler_Decouple", d))));
            Assert.True (Bool (s, "Decoupler_get_Decoupled", decoupler));
            Assert.False (Bool (s, "Decoupler_get_Enabled", decoupler));
            // After firing, the decoupler is no longer enabled, and a second Decouple must fail
            // with a description containing "cannot fire".
            Assert.Contains ("cannot fire", s.Fail ("KSA", "Decoupler_Decouple", d).Description);
            var left = List (s, "Vehicle_get_Parts", vehicle);
            var gone = List (s, "Vehicle_get_Parts", stage);
            // The split loses and duplicates no part: the parts left plus the parts gone, sorted,
            // equal the parts before firing.
            Assert.Equal (parts.OrderBy (x => x), left.Concat (gone).OrderBy (x => x));
            // Names are sorted before comparing, so their order in the stage's part list does not
            // matter.
            Assert.Equal (new [] { "decoupler", "engine", "tank" }, gone.Select (x => Name (s, x)).OrderBy (x => x));
            // The is var pattern always matches, so this reads the vehicle of the decoupler's own
            // part, which must be the stage.
            Assert.Equal (stage, Get (s, "Decoupler_get_Part", decoupler) is var part ? Get (s, "Part_get_Vehicle", part) : 0);
            Assert.Empty (List (s, "Vehicle_get_FuelLinks", vehicle));
            // The fuel link leaves with the stage, along with both the parts it joins.
            Assert.Single (List (s, "Vehicle_get_FuelLinks", stage));

            var chute = Assert.Single (List (s, "Vehicle_get_Parachutes", vehicle));
            var c = Value.Object (chute);
            // The parachute stays on the main vehicle and starts in state 0, where it cannot be
            // cut.
            Assert.Equal (0, Enum (s, "Parachute_get_State", chute));
            Assert.False (Bool (s, "Parachute_get_CanCut", chute));
            Assert.True (Float (s, "Parachute_get_DeployAltitude", chute) > 0);
            Assert.Contains ("cannot be cut", s.Fail ("KSA", "Parachute_Cut", c).Description);
            s.Call ("KSA", "Parachute_Deploy", c);
            // Armed: it waits for the air.
            Assert.Equal (1, Enum (s, "Parachute_get_State", chute));
            // Right after deploying, the fill is exactly 0, and the parachute can now be cut.
            Assert.Equal (0f, Float (s, "Parachute_get_Fill", chute));
            Assert.True (Bool (s, "Parachute_get_CanCut", chute));
            // Deploying an armed parachute again must fail with a description containing "cannot
            // deploy".
            Assert.Contains ("cannot deploy", s.Fail ("KSA", "Parachute_Deploy", c).Description);
            s.Call ("KSA", "Parachute_Cut", c);
            // Cutting moves the parachute to state 6, after which it can no longer be cut.
            Assert.Equal (6, Enum (s, "Parachute_get_State", chute));
            Assert.False (Bool (s, "Parachute_get_CanCut", chute));

            var port = Assert.Single (List (s, "Vehicle_get_DockingPorts", vehicle));
            Assert.False (Bool (s, "DockingPort_get_Docked", port));
            // An undocked port reports its docked part as 0, from an empty result.
            Assert.Equal (0ul, Get (s, "DockingPort_get_DockedPart", port));
            Assert.False (Bool (s, "DockingPort_get_HatchOpen", port));
            Assert.Contains ("not docked", s.Fail ("KSA", "DockingPort_set_HatchOpen", Value.Object (port), Wire.Bool (true)).Description);
            // Opening the hatch and undocking both fail with "not docked" while the port is free.
            Assert.Contains ("not docked", s.Fail ("KSA", "DockingPort_Undock", Value.Object (port)).Description);
        }

        /// <summary>
        /// J26: the pod's solar panel deploys and retracts over time; its light shines with the
        /// vehicle's lights; its scoop collects while on.
        /// </summary>
        [Fact]
        public void DeployablesLightsAndScoops ()
        {
            using var s = new Session ();
            var vehicle = Vehicle (s);
            var deployable = Assert.Single (List (s, "Vehicle_get_Deployables", vehicle));
            var panel = Assert.Single (List (s, "Vehicle_get_SolarPanels", vehicle));
            Assert.Equal (deployable, Get (s, "SolarPanel_get_Deployable", panel));
            // The solar panel's deployable is the vehicle's only deployable, and it starts in
            // state 1.
            Assert.Equal (1, Enum (s, "Deployable_get_State", deployable));
            s.Call ("KSA", "Deployable_Deploy", Value.Object (deployable));
            // Deploy switches the state to 2 at once; it reaches 0 only after game time passes.
            Assert.Equal (2, Enum (s, "Deployable_get_State", deployable));
            // At speed 20, the 30 frames run next cover more game time, so the motion can finish
            // within them. Speed is set back to 1 after the retract.
            s.Game.Command ("speed 20");
            s.Run (30);
            Assert.Equal (0, Enum (s, "Deployable_get_State", deployable));
            s.Call ("KSA", "Deployable_Retract", Value.Object (deployable));
            // Retract switches the state to 3 at once, and another 30 frames bring it to 1.
            Assert.Equal (3, Enum (s, "Deployable_get_State", deployable));
            s.Run (30);
            Assert.Equal (1, Enum (s, "Deployable_get_State", deployable));
            s.Game.Command ("speed 1");

            var light = Assert.Single (List (s, "Vehicle_get_Lights", vehicle));
            var control = Value.Object (Get (s, "Vehicle_get_Control", vehicle));
            // The light is switched through the vehicle's control object, and its Active reading
            // must follow.
            s.Call ("KSA", "Control_set_Lights", control, Wire.Bool (false));
            Assert.False (Bool (s, "Light_get_Active", light));
            s.Call ("KSA", "Control_set_Lights", control, Wire.Bool (true));
            Assert.True (Bool (s, "Light_get_Active", light));

            var scoop = Assert.Single (List (s, "Vehicle_get_MagneticScoops", vehicle));
            Assert.False (string.IsNullOrEmpty (Encode.ToString (Read (s, "MagneticScoop_get_Substance", scoop))));
            s.Call ("KSA", "MagneticScoop_set_Active", Value.Object (scoop), Wire.Bool (false));
            Assert.False (Bool (s, "MagneticScoop_get_Active", scoop));
            // A scoop that is off must report a collection rate of exactly 0.
            Assert.Equal (0f, Float (s, "MagneticScoop_get_CollectionRate", scoop));
            s.Call ("KSA", "MagneticScoop_set_Active", Value.Object (scoop), Wire.Bool (true));
            Assert.True (Bool (s, "MagneticScoop_get_Active", scoop));
            // Once switched on, its rate must be above 0 with no frames run in between.
            Assert.True (Float (s, "MagneticScoop_get_CollectionRate", scoop) > 0);
        }
    }
}
