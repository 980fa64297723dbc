/*
 * Each test drives the KSA service from a client session: it takes the active vehicle, calls
 * procedures by service and name with encoded arguments, and checks the decoded results against
 * each other and against textbook orbital and rocket formulas. The tests change the game through
 * the Debug_static_ procedures (duplicate, land, set an orbit, set an angular velocity) and
 * through game commands that set the speed or run frames. Many reads are made at speed 0, so that
 * values read one after another can be compared at one UT. Refused calls go through s.Fail, whose
 * Description holds the error text, and each test builds and disposes its own Session.
 */
using System;
using System.Linq;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// Four facts, one per job: identity and life cycle, mass and thrust, state in a reference
    /// frame, and orbits with their patches.
    /// </summary>
    public class VehicleTests
    {
        /// <summary>
        /// J10: the vehicle is renamed, but not to a name in use; its state in orbit; who controls
        /// a vehicle, and a stage with no control module is debris; a vehicle in orbit is not
        /// recovered, a landed one on the home planet is; a destroyed vehicle is gone from the game
        /// and its calls fail.
        /// </summary>
        [Fact]
        public void VehicleIdentityAndLifecycle ()
        {
            using var s = new Session ();
            var vehicle = Ksa.Vehicle (s);
            s.Call ("KSA", "Vehicle_set_Name", vehicle, Encode.String ("Kitty Prime"));
            Assert.Equal ("Kitty Prime", Encode.ToString (Ksa.Get (s, "Vehicle", "Name", vehicle)));
            // The refused rename must leave the name unchanged, which the next read checks.
            Assert.Contains ("in use", s.Fail ("KSA", "Vehicle_set_Name", vehicle, Encode.String ("Luna")).Description);
            Assert.Equal ("Kitty Prime", Encode.ToString (Ksa.Get (s, "Vehicle", "Name", vehicle)));
            Assert.Equal (1, Encode.ToSInt32 (Ksa.Get (s, "Vehicle", "Situation", vehicle)));
            Assert.True (Wire.ToBool (Ksa.Get (s, "Vehicle", "OnRails", vehicle)));
            Assert.True (Wire.ToBool (Ksa.Get (s, "Vehicle", "HasLaunched", vehicle)));
            // LaunchTime may equal UT but never lie after it, since the vehicle has already
            // launched.
            Assert.True (Ksa.Double (s, "Vehicle", "LaunchTime", vehicle) <= Ksa.UT (s));
            Assert.False (Wire.ToBool (Ksa.Get (s, "Vehicle", "IsDebris", vehicle)));
            Assert.True (Wire.ToBool (Ksa.Get (s, "Vehicle", "Controllable", vehicle)));
            Assert.True (Wire.ToBool (Ksa.Get (s, "Vehicle", "HasControlModule", vehicle)));
            Assert.Equal (0, Encode.ToSInt32 (Ksa.Get (s, "Vehicle", "ControlState", vehicle)));
            Assert.False (Wire.ToBool (Ksa.Get (s, "Vehicle", "CanRecover", vehicle)));
            Assert.Contains ("cannot be recovered", s.Fail ("KSA", "Vehicle_Recover", vehicle).Description);

            // A copy has no crew: its avionics control it until their power is switched off.
            var copy = s.Call ("KSA", "Debug_static_DuplicateVehicle", vehicle, Encode.String ("Copy"));
            // A frame is run between each change to the copy and the read that checks it.
            s.Run (1);
            Assert.True (Wire.ToBool (Ksa.Get (s, "Vehicle", "Controllable", copy)));
            // Assert.Single also requires the copy to have exactly one power consumer and, further
            // down, exactly one decoupler.
            var consumer = Assert.Single (Value.ToList (Ksa.Get (s, "Vehicle", "PowerConsumers", copy)));
            s.Call ("KSA", "PowerConsumer_set_Mode", consumer, Encode.SInt32 (0));
            s.Run (1);
            Assert.False (Wire.ToBool (Ksa.Get (s, "Vehicle", "Controllable", copy)));
            Assert.True (Wire.ToBool (Ksa.Get (s, "Vehicle", "HasControlModule", copy)));
            // With the power off, the copy still has a control module but is not controllable, and
            // the expected ControlState moves from 0 to 5.
            Assert.Equal (5, Encode.ToSInt32 (Ksa.Get (s, "Vehicle", "ControlState", copy)));
            // The stage below the decoupler has no control module: it is debris.
            var decoupler = Assert.Single (Value.ToList (Ksa.Get (s, "Vehicle", "Decouplers", copy)));
            // Decouple returns a list of the vehicles it splits off; exactly one is expected, the
            // stage below the decoupler.
            var stage = Assert.Single (Value.ToList (s.Call ("KSA", "Decoupler_Decouple", decoupler)));
            s.Run (1);
            Assert.True (Wire.ToBool (Ksa.Get (s, "Vehicle", "IsDebris", stage)));
            Assert.False (Wire.ToBool (Ksa.Get (s, "Vehicle", "Controllable", stage)));
            Assert.Equal (1, Encode.ToSInt32 (Ksa.Get (s, "Vehicle", "ControlState", stage)));
            s.Call ("KSA", "Vehicle_Destroy", stage);
            s.Call ("KSA", "Vehicle_Destroy", copy);
            // Once the stage and the copy are destroyed, the vehicle list holds only the original,
            // compared as an object reference.
            Assert.Equal (vehicle, Assert.Single (Value.ToList (s.Call ("KSA", "get_Vehicles"))));
            // A call on a destroyed vehicle must fail rather than return stale data.
            s.Fail ("KSA", "Vehicle_get_Name", copy);

            // On land, away from the sea.
            s.Call ("KSA", "Debug_static_SetLanded", vehicle, Ksa.Body (s, "Earth"), Value.Double (10), Value.Double (0));
            // The expected Situation changes from 1 in orbit to 3 after landing, and only then is
            // recovery allowed.
            Assert.Equal (3, Encode.ToSInt32 (Ksa.Get (s, "Vehicle", "Situation", vehicle)));
            Assert.True (Wire.ToBool (Ksa.Get (s, "Vehicle", "CanRecover", vehicle)));
            s.Call ("KSA", "Vehicle_Recover", vehicle);
            Assert.Empty (Value.ToList (s.Call ("KSA", "get_Vehicles")));
            // After recovering the only vehicle there is no active vehicle, so the reference is
            // null.
            Assert.True (Ksa.IsNull (Ksa.Vehicle (s)));
        }

        /// <summary>
        /// J11: the masses add up; the inertia tensor is symmetric with the moments on its
        /// diagonal; a coasting vehicle does not accelerate; with its engine firing, the thrust
        /// accelerates it by thrust over mass, within what is available.
        /// </summary>
        [Fact]
        public void MassInertiaThrustAndLoads ()
        {
            using var s = new Session ();
            var vehicle = Ksa.Vehicle (s);
            var mass = Ksa.Float (s, "Vehicle", "Mass", vehicle);
            var dry = Ksa.Float (s, "Vehicle", "DryMass", vehicle);
            var propellant = Ksa.Float (s, "Vehicle", "PropellantMass", vehicle);
            Assert.True (propellant > 0 && dry > 0);
            // The tolerance is relative: for a 1000 kg vehicle, mass may differ from dry plus
            // propellant mass by up to 1 kg.
            Ksa.Near (mass, dry + propellant, 1e-3 * mass);
            Assert.True (Ksa.Float (s, "Vehicle", "DeltaV", vehicle) > 0);
            var tensor = Value.ToList (Ksa.Get (s, "Vehicle", "InertiaTensor", vehicle)).Select (Value.ToVector).ToArray ();
            // Each pair is compared within a tolerance scaled by the row's diagonal moment, so
            // large and small tensors are judged alike.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    Ksa.Near (tensor [i] [j], tensor [j] [i], 1e-9 * Math.Abs (tensor [i] [i]));
            // A tolerance of 0 requires MomentOfInertia to be exactly the diagonal of the tensor.
            Ksa.Near (new [] { tensor [0] [0], tensor [1] [1], tensor [2] [2] }, Value.ToVector (Ksa.Get (s, "Vehicle", "MomentOfInertia", vehicle)), 0);
            Assert.Contains (Ksa.Get (s, "Vehicle", "RootPart", vehicle), Value.ToList (Ksa.Get (s, "Vehicle", "Parts", vehicle)));
            Assert.NotEmpty (Value.ToList (Ksa.Get (s, "Vehicle", "Resources", vehicle)));

            var own = Ksa.Get (s, "Vehicle", "ReferenceFrame", vehicle);
            // Coasting with the engine off, both accelerations must be exactly zero in the
            // vehicle's own frame, and the thrust exactly 0.
            Ksa.Near (new double [3], Ksa.Vector (s, "Vehicle_Acceleration", vehicle, own), 0);
            Ksa.Near (new double [3], Ksa.Vector (s, "Vehicle_AngularAcceleration", vehicle, own), 0);
            Assert.Equal (0f, Ksa.Float (s, "Vehicle", "Thrust", vehicle));

            // The vehicle must have exactly one engine; it is activated, then throttled fully and
            // switched on through the vehicle's control.
            var engine = Assert.Single (Value.ToList (Ksa.Get (s, "Vehicle", "Engines", vehicle)));
            s.Call ("KSA", "Engine_set_Active", engine, Wire.Bool (true));
            var control = Ksa.Get (s, "Vehicle", "Control", vehicle);
            s.Call ("KSA", "Control_set_Throttle", control, Value.Float (1));
            s.Call ("KSA", "Control_set_EngineOn", control, Wire.Bool (true));
            s.Run (5);
            // After five frames of firing, the speed is set to 0 and one more frame runs, so
            // thrust and the available thrust are read at one instant.
            s.Game.Command ("speed 0");
            s.Run (1);
            var thrust = Ksa.Float (s, "Vehicle", "Thrust", vehicle);
            var available = Ksa.Float (s, "Vehicle", "AvailableThrust", vehicle);
            // The allowance of one part in a million covers float rounding when thrust equals the
            // available thrust.
            Assert.True (thrust > 0 && thrust <= available * (1 + 1e-6), "thrust " + thrust + " of " + available);
            // The propellant goes at the rate that the thrust and the specific impulse give.
            var isp = Ksa.Float (s, "Vehicle", "SpecificImpulse", vehicle);
            var before = Ksa.Float (s, "Vehicle", "PropellantMass", vehicle);
            var from = Ksa.UT (s);
            s.Game.Command ("speed 1");
            s.Run (10);
            s.Game.Command ("speed 0");
            var used = before - Ksa.Float (s, "Vehicle", "PropellantMass", vehicle);
            // Mass flow is thrust over (Isp times standard gravity): 1000 N at 300 s gives 1000 /
            // (300 * 9.80665) ≈ 0.34 kg/s, so ten seconds would burn about 3.4 kg.
            var flow = thrust / (isp * 9.80665);
            // The burn is checked within 1% of the propellant used, over the UT that actually
            // passed during the ten frames.
            Ksa.Near (flow * (Ksa.UT (s) - from), used, 0.01 * used);
            var acceleration = Ksa.Vector (s, "Vehicle_Acceleration", vehicle, own);
            // By Newton's second law, 1000 N on a 500 kg vehicle gives 2 m/s²; the match must hold
            // within 0.1%.
            Ksa.Near (thrust / Ksa.Float (s, "Vehicle", "Mass", vehicle), Ksa.Length (acceleration), 1e-3 * Ksa.Length (acceleration));
            // The same acceleration, seen in another frame, has the same size.
            var inertial = Ksa.Get (s, "Body", "NonRotatingReferenceFrame", Ksa.Body (s, "Earth"));
            Ksa.Near (Ksa.Length (acceleration), Ksa.Length (Ksa.Vector (s, "Vehicle_Acceleration", vehicle, inertial)), 1e-6);
            var peak = Ksa.Float (s, "Vehicle", "PeakGLoad", vehicle);
            // The peak G-load is at least the present acceleration over standard gravity (2 m/s²
            // is about 0.204 g) and at most MaxGLoad.
            Assert.True (peak >= Ksa.Length (acceleration) / 9.80665 * (1 - 1e-3) && peak <= Ksa.Float (s, "Vehicle", "MaxGLoad", vehicle));
            Assert.True (Ksa.Float (s, "Vehicle", "PeakDynamicPressure", vehicle) <= Ksa.Float (s, "Vehicle", "MaxDynamicPressure", vehicle));
            // Propellant read at the start must have fallen after the burn.
            Assert.True (Ksa.Float (s, "Vehicle", "PropellantMass", vehicle) < propellant);
        }

        /// <summary>
        /// J12: in its own frame the vehicle is at rest at the origin and points along x; in the
        /// planet's frame its position and speed are those of its orbit, and it turns at the
        /// angular velocity it is given.
        /// </summary>
        [Fact]
        public void VehicleStateInAnyFrame ()
        {
            using var s = new Session ();
            var vehicle = Ksa.Vehicle (s);
            var own = Ksa.Get (s, "Vehicle", "ReferenceFrame", vehicle);
            var inertial = Ksa.Get (s, "Body", "NonRotatingReferenceFrame", Ksa.Body (s, "Earth"));
            var orbit = Ksa.Get (s, "Vehicle", "Orbit", vehicle);
            s.Game.Command ("speed 0");
            // In its own frame the vehicle sits at the origin, at rest, with its nose along x.
            Ksa.Near (new double [3], Ksa.Vector (s, "Vehicle_Position", vehicle, own), 1e-6);
            Ksa.Near (new double [3], Ksa.Vector (s, "Vehicle_Velocity", vehicle, own), 1e-6);
            Ksa.Near (new [] { 1.0, 0, 0 }, Ksa.Vector (s, "Vehicle_Direction", vehicle, own), 1e-9);
            // Absolute values are compared, so the identity quaternion is accepted as (0, 0, 0, 1)
            // or (0, 0, 0, -1), which are the same rotation.
            Ksa.Near (new [] { 0.0, 0, 0, 1 }, Ksa.Vector (s, "Vehicle_Rotation", vehicle, own).Select (Math.Abs).ToArray (), 1e-9);
            // In the planet's non-rotating frame, the distance from the origin equals the orbit's
            // radius and the speed equals the orbit's speed.
            Ksa.Near (Ksa.Double (s, "Orbit", "Radius", orbit), Ksa.Length (Ksa.Vector (s, "Vehicle_Position", vehicle, inertial)), 1e-3);
            Ksa.Near (Ksa.Double (s, "Orbit", "Speed", orbit), Ksa.Length (Ksa.Vector (s, "Vehicle_Velocity", vehicle, inertial)), 1e-6);

            // Spinning about the planet's axis, so the nose turns in the equatorial plane.
            s.Game.Command ("speed 1");
            // The vehicle is given 0.5 rad/s about the z axis of the planet's non-rotating frame,
            // with the game running so the change takes hold.
            s.Call ("KSA", "Debug_static_SetAngularVelocity", vehicle, Value.Vector (0, 0, 0.5), inertial);
            s.Game.Command ("speed 0");
            Ksa.Near (new [] { 0, 0, 0.5 }, Ksa.Vector (s, "Vehicle_AngularVelocity", vehicle, inertial), 1e-9);
            // Seen from its own frame, the vehicle does not turn relative to itself, so its
            // angular velocity there is zero.
            Ksa.Near (new double [3], Ksa.Vector (s, "Vehicle_AngularVelocity", vehicle, own), 1e-9);
            var before = Ksa.Vector (s, "Vehicle_Direction", vehicle, inertial);
            var position = Ksa.Vector (s, "Vehicle_Position", vehicle, inertial);
            var from = Ksa.UT (s);
            s.Game.Command ("speed 1");
            s.Run (20);
            s.Game.Command ("speed 0");
            var after = Ksa.Vector (s, "Vehicle_Direction", vehicle, inertial);
            var span = Ksa.UT (s) - from;
            Assert.True (span > 0);
            // The orbit carries the vehicle along, so its position changes over the twenty frames
            // while the nose turns.
            Assert.NotEqual (position, Ksa.Vector (s, "Vehicle_Position", vehicle, inertial));
            // The angle turned about z, between the projections of the nose on the xy plane.
            var turned = Math.Atan2 (after [1], after [0]) - Math.Atan2 (before [1], before [0]);
            // IEEERemainder wraps the difference into [-π, π], so a jump across the atan2 branch
            // cut, say 6.2 rad, becomes about -0.083 rad.
            turned = Math.IEEERemainder (turned, 2 * Math.PI);
            // The expected turn is rate times time: if 1/3 s passes, 0.5 * 1/3 ≈ 0.167 rad,
            // wrapped the same way.
            Ksa.Near (Math.IEEERemainder (0.5 * span, 2 * Math.PI), turned, 1e-6);
            // A spin about z leaves the z part of the nose direction unchanged.
            Ksa.Near (before [2], after [2], 1e-9);
            // The rotation carries the x axis onto the direction.
            var q = Ksa.Vector (s, "Vehicle_Rotation", vehicle, inertial);
            double x = q [0], y = q [1], z = q [2], w = q [3];
            // This is the first column of the rotation matrix of the quaternion (x, y, z, w),
            // which is where the rotation sends the x axis.
            Ksa.Near (new [] { 1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y) }, after, 1e-9);
        }

        /// <summary>
        /// J13: the vehicle's orbit: its elements, derived figures and anomalies agree with one
        /// another and with the vehicle's state; an orbit that leaves the planet ends its patch
        /// in an escape followed by an orbit of the star; bad arguments are refused.
        /// </summary>
        [Fact]
        public void OrbitsAndPatches ()
        {
            using var s = new Session ();
            var vehicle = Ksa.Vehicle (s);
            ByteString earth = Ksa.Body (s, "Earth"), luna = Ksa.Body (s, "Luna");
            var inertial = Ksa.Get (s, "Body", "NonRotatingReferenceFrame", earth);
            var orbit = Ksa.Get (s, "Vehicle", "Orbit", vehicle);
            // Get reads an orbit property, and At calls an orbit procedure that takes one double,
            // such as a UT or a radius.
            double Get (string property) => Ksa.Double (s, "Orbit", property, orbit);
            double At (string method, double value) => Wire.ToDouble (s.Call ("KSA", "Orbit_" + method, orbit, Value.Double (value)));
            s.Game.Command ("speed 0");
            Assert.Equal (earth, Ksa.Get (s, "Orbit", "Body", orbit));
            var radius = Ksa.Double (s, "Body", "Radius", earth);
            // The starting orbit has a periapsis 200 km above the surface, within 1 m, and an
            // inclination of 28.5°, compared in radians.
            Ksa.Near (200000, Get ("PeriapsisAltitude"), 1);
            Ksa.Near (Get ("Apoapsis") - radius, Get ("ApoapsisAltitude"), 1e-6);
            Ksa.Near (28.5 * Math.PI / 180, Get ("Inclination"), 1e-9);
            var now = Ksa.UT (s);
            Ksa.Near (Ksa.Vector (s, "Vehicle_Position", vehicle, inertial), Value.ToVector (s.Call ("KSA", "Orbit_PositionAt", orbit, Value.Double (now), inertial)), 1e-3);
            Ksa.Near (Ksa.Vector (s, "Vehicle_Velocity", vehicle, inertial), Value.ToVector (s.Call ("KSA", "Orbit_VelocityAt", orbit, Value.Double (now), inertial)), 1e-6);
            Assert.True (Get ("StartUT") <= now);
            // A closed orbit that never leaves the planet ends at infinity, with transition 0, no
            // time to a change of sphere and no next orbit.
            Assert.True (double.IsPositiveInfinity (Get ("EndUT")));
            Assert.Equal (0, Encode.ToSInt32 (Ksa.Get (s, "Orbit", "EndTransition", orbit)));
            Assert.True (double.IsNaN (Get ("TimeToSOIChange")));
            Assert.True (Ksa.IsNull (Ksa.Get (s, "Orbit", "NextOrbit", orbit)));

            // An ellipse with elements of its own, given at the present time.
            s.Call ("KSA", "Debug_static_SetOrbit", vehicle, earth, Value.Double (8e6), Value.Double (0.2), Value.Double (0.3),
                Value.Double (0.5), Value.Double (1.0), Value.Double (0.7), Value.Double (Ksa.UT (s)));
            now = Ksa.UT (s);
            // The asserts below fix the order of SetOrbit's arguments: semi-major axis,
            // eccentricity, inclination, node, argument of periapsis, mean anomaly, epoch.
            double a = Get ("SemiMajorAxis"), e = Get ("Eccentricity"), mu = Ksa.Double (s, "Body", "GravitationalParameter", earth);
            Ksa.Near (8e6, a, 1e-3);
            Ksa.Near (0.2, e, 1e-12);
            Ksa.Near (0.3, Get ("Inclination"), 1e-12);
            Ksa.Near (0.5, Get ("LongitudeOfAscendingNode"), 1e-12);
            Ksa.Near (1.0, Get ("ArgumentOfPeriapsis"), 1e-12);
            // With a = 8e6 m and e = 0.2: periapsis 6.4e6 m, apoapsis 9.6e6 m, semi-minor axis
            // about 7.84e6 m, semi-latus rectum 7.68e6 m.
            Ksa.Near (a * (1 - e), Get ("Periapsis"), 1e-3);
            Ksa.Near (a * (1 + e), Get ("Apoapsis"), 1e-3);
            Ksa.Near (a * Math.Sqrt (1 - e * e), Get ("SemiMinorAxis"), 1e-3);
            Ksa.Near (a * (1 - e * e), Get ("SemiLatusRectum"), 1e-3);
            var n = Get ("MeanMotion");
            // Mean motion is sqrt(mu / a³), and one period times it is one full turn, 2π.
            Ksa.Near (Math.Sqrt (mu / (a * a * a)), n, 1e-12);
            Ksa.Near (2 * Math.PI, n * Get ("Period"), 1e-9);
            // Specific energy -mu / 2a and the vis-viva speed sqrt(mu (2/r - 1/a)) tie the
            // elements to the present radius.
            Ksa.Near (-mu / (2 * a), Get ("SpecificEnergy"), 1e-3);
            Ksa.Near (Math.Sqrt (mu * a * (1 - e * e)), Get ("SpecificAngularMomentum"), 1e-3);
            var r = Get ("Radius");
            Ksa.Near (Ksa.Length (Ksa.Vector (s, "Vehicle_Position", vehicle, inertial)), r, 1e-3);
            Ksa.Near (Math.Sqrt (mu * (2 / r - 1 / a)), Get ("Speed"), 1e-6);

            // The anomalies now, and at a later time.
            var mean = Get ("MeanAnomaly");
            var eccentric = Get ("EccentricAnomaly");
            var trueAnomaly = Get ("TrueAnomaly");
            Ksa.Near (0.7, mean, 1e-3);
            // Kepler's equation M = E - e sin E links the mean and eccentric anomalies, and the
            // half-angle tangent formula links the true anomaly to E.
            Ksa.Near (mean, eccentric - e * Math.Sin (eccentric), 1e-9);
            Ksa.Near (Math.Tan (trueAnomaly / 2), Math.Sqrt ((1 + e) / (1 - e)) * Math.Tan (eccentric / 2), 1e-9);
            // The mean anomaly grows linearly, so 0.5 / n seconds later it is 0.5 rad larger.
            Ksa.Near (mean + 0.5, At ("MeanAnomalyAtUT", now + 0.5 / n), 1e-9);
            var later = At ("TrueAnomalyAtUT", now + 0.5 / n);
            // Converting UT to a true anomaly and back must return the UT, and likewise through
            // the radius.
            Ksa.Near (now + 0.5 / n, At ("UTAtTrueAnomaly", later), 1e-3);
            Ksa.Near (later, At ("TrueAnomalyAtRadius", At ("RadiusAt", now + 0.5 / n)), 1e-6);
            Ksa.Near (At ("EccentricAnomalyAtUT", now), eccentric, 1e-12);
            Ksa.Near (At ("SpeedAt", now), Get ("Speed"), 1e-9);
            // With M = 0.7 the next periapsis is (2π - 0.7) / n away and the next apoapsis (π -
            // 0.7) / n, valid as long as M is below π.
            Ksa.Near ((2 * Math.PI - mean) / n, Get ("TimeToPeriapsis"), 1e-3);
            Ksa.Near ((Math.PI - mean) / n, Get ("TimeToApoapsis"), 1e-3);

            // Against the moon's orbit, around the same planet.
            var lunaOrbit = Ksa.Get (s, "Body", "Orbit", luna);
            var relative = Wire.ToDouble (s.Call ("KSA", "Orbit_RelativeInclination", orbit, lunaOrbit));
            // The relative inclination against the moon's orbit must lie strictly between 0 and π.
            Assert.True (relative > 0 && relative < Math.PI);
            var ascending = Wire.ToDouble (s.Call ("KSA", "Orbit_TrueAnomalyAtAN", orbit, lunaOrbit));
            var descending = Wire.ToDouble (s.Call ("KSA", "Orbit_TrueAnomalyAtDN", orbit, lunaOrbit));
            // The ascending and descending nodes lie half a turn apart; the wrapped difference
            // must be ±π.
            Ksa.Near (Math.PI, Math.Abs (Math.IEEERemainder (descending - ascending, 2 * Math.PI)), 1e-9);
            var earthOrbit = Ksa.Get (s, "Body", "Orbit", earth);
            // The moon's orbit shares the planet as its body, but the planet's own orbit does not,
            // so that pair is refused.
            Assert.Contains ("different bodies", s.Fail ("KSA", "Orbit_TrueAnomalyAtAN", orbit, earthOrbit).Description);
            // A radius of 0 is refused outright, while 2a = 1.6e7 m lies past the 9.6e6 m apoapsis
            // and yields NaN.
            s.Fail ("KSA", "Orbit_TrueAnomalyAtRadius", orbit, Value.Double (0));
            Assert.True (double.IsNaN (At ("TrueAnomalyAtRadius", 2 * a)));

            // A hyperbola out of the planet's sphere of influence.
            s.Call ("KSA", "Debug_static_SetOrbit", vehicle, earth, Value.Double (-2e7), Value.Double (1.5), Value.Double (0),
                Value.Double (0), Value.Double (3.5), Value.Double (0), Value.Double (Ksa.UT (s)));
            now = Ksa.UT (s);
            // With e = 1.5, 1 - e² is negative, so the semi-minor axis has no real value, and a
            // hyperbola has no apoapsis to reach.
            Assert.True (double.IsNaN (Get ("SemiMinorAxis")));
            Assert.True (double.IsNaN (Get ("TimeToApoapsis")));
            // The patch of the hyperbola ends in transition 2, at a finite EndUT later than now.
            Assert.Equal (2, Encode.ToSInt32 (Ksa.Get (s, "Orbit", "EndTransition", orbit)));
            var end = Get ("EndUT");
            Assert.True (end > now && double.IsFinite (end));
            // TimeToSOIChange is EndUT measured from the present UT.
            Ksa.Near (end - now, Get ("TimeToSOIChange"), 1e-6);
            var next = Ksa.Get (s, "Orbit", "NextOrbit", orbit);
            // The next patch orbits the star and starts when this patch ends.
            Assert.Equal (Ksa.Body (s, "Sol"), Ksa.Get (s, "Orbit", "Body", next));
            Ksa.Near (end, Ksa.Double (s, "Orbit", "StartUT", next), 1e-6);
            // The patch ends at the edge of the planet's sphere of influence.
            var sphere = Ksa.Double (s, "Body", "SphereOfInfluence", earth);
            // The tolerance is relative to the sphere's radius, one part in a million.
            Ksa.Near (sphere, At ("RadiusAt", end), 1e-6 * sphere);
        }
    }
}
