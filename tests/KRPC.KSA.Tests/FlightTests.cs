using System;
using System.Linq;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// Custom orbits, flight telemetry, aerodynamics, the auto-pilot, maneuver burns and
    /// targeting, of the vehicle of a new game in its 200 km orbit.
    /// </summary>
    public class FlightTests
    {
        static ByteString Read (Session s, string procedure, ulong instance, params ByteString[] arguments) =>
            s.Call ("KSA", procedure, new [] { Value.Object (instance) }.Concat (arguments).ToArray ());

        /// <summary>
        /// An object, or 0 for none (which comes as an empty value).
        /// </summary>
        static ulong Get (Session s, string procedure, ulong instance, params ByteString[] arguments) =>
            Read (s, procedure, instance, arguments) is var value && value.IsEmpty ? 0 : Value.ToObject (value);

        static double Double (Session s, string procedure, ulong instance, params ByteString[] arguments) =>
            Wire.ToDouble (Read (s, procedure, instance, arguments));

        static float Float (Session s, string procedure, ulong instance, params ByteString[] arguments) =>
            Wire.ToFloat (Read (s, procedure, instance, arguments));

        static double[] Vector (Session s, string procedure, ulong instance, params ByteString[] arguments) =>
            Value.ToVector (Read (s, procedure, instance, arguments));

        static ulong Body (Session s, string name) =>
            Value.ToObject (Schema.KRPC.Dictionary.Parser.ParseFrom (s.Call ("KSA", "get_Bodies")).Entries
                .First (x => Encode.ToString (x.Key) == name).Value);

        static double Length (double[] v) => Math.Sqrt (v.Sum (x => x * x));

        static double[] Scale (double[] v, double factor) => v.Select (x => x * factor).ToArray ();

        static double Dot (double[] a, double[] b) => a.Zip (b, (x, y) => x * y).Sum ();

        static double[] Cross (double[] a, double[] b) =>
            new [] { a [1] * b [2] - a [2] * b [1], a [2] * b [0] - a [0] * b [2], a [0] * b [1] - a [1] * b [0] };

        static double[] Unit (double[] v) => Scale (v, 1 / Length (v));

        static double UT (Session s) => Wire.ToDouble (s.Call ("KSA", "get_UT"));

        /// <summary>
        /// J14: an orbit made from elements has them; one made from the vehicle's position and
        /// velocity is the vehicle's orbit; a removed orbit can no longer be used.
        /// </summary>
        [Fact]
        public void CustomOrbitsComeFromElementsOrStateAndCanBeRemoved ()
        {
            using var s = new Session ();
            s.Game.Command ("speed 0");
            var earth = Body (s, "Earth");
            var ut = UT (s);
            var orbit = Value.ToObject (s.Call ("KSA", "Orbit_static_CreateFromElements", Value.Object (earth),
                Value.Double (8e6), Value.Double (0.1), Value.Double (0.5), Value.Double (1), Value.Double (2),
                Value.Double (0.3), Value.Double (ut + 100)));
            Assert.Equal (earth, Get (s, "Orbit_get_Body", orbit));
            Assert.Equal (8e6, Double (s, "Orbit_get_SemiMajorAxis", orbit), 8e6 * 1e-9);
            Assert.Equal (0.1, Double (s, "Orbit_get_Eccentricity", orbit), 9);
            Assert.Equal (0.5, Double (s, "Orbit_get_Inclination", orbit), 9);
            Assert.Equal (1, Double (s, "Orbit_get_LongitudeOfAscendingNode", orbit), 9);
            Assert.Equal (2, Double (s, "Orbit_get_ArgumentOfPeriapsis", orbit), 9);
            Assert.Equal (0.3, Double (s, "Orbit_MeanAnomalyAtUT", orbit, Value.Double (ut + 100)), 6);

            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var frame = Get (s, "Body_get_NonRotatingReferenceFrame", earth);
            var position = Read (s, "Vehicle_Position", vehicle, Value.Object (frame));
            var velocity = Read (s, "Vehicle_Velocity", vehicle, Value.Object (frame));
            var copy = Value.ToObject (s.Call ("KSA", "Orbit_static_CreateFromPositionAndVelocity", Value.Object (earth),
                position, velocity, Value.Double (ut), Value.Object (frame)));
            var own = Get (s, "Vehicle_get_Orbit", vehicle);
            Assert.Equal (Double (s, "Orbit_get_SemiMajorAxis", own), Double (s, "Orbit_get_SemiMajorAxis", copy), 1e-3);
            Assert.Equal (Double (s, "Orbit_get_Inclination", own), Double (s, "Orbit_get_Inclination", copy), 9);
            Assert.Equal (Double (s, "Orbit_get_TrueAnomaly", own), Double (s, "Orbit_get_TrueAnomaly", copy), 6);

            s.Call ("KSA", "Orbit_Remove", Value.Object (orbit));
            s.Fail ("KSA", "Orbit_get_SemiMajorAxis", Value.Object (orbit));
            Assert.Contains ("not created by a client", s.Fail ("KSA", "Orbit_Remove", Value.Object (own)).Description);
            Assert.True (Double (s, "Orbit_get_SemiMajorAxis", copy) > 0);
        }

        /// <summary>
        /// Elements that describe no orbit (parabolic, or not finite) and a position at the body's
        /// centre are refused.
        /// </summary>
        [Fact]
        public void CustomOrbitsRefuseWhatIsNoOrbit ()
        {
            using var s = new Session ();
            var earth = Value.Object (Body (s, "Earth"));
            ByteString[] Elements (double a, double e) => new [] { earth, Value.Double (a), Value.Double (e),
                Value.Double (0), Value.Double (0), Value.Double (0), Value.Double (0), Value.Double (0) };
            s.Fail ("KSA", "Orbit_static_CreateFromElements", Elements (8e6, 1));
            s.Fail ("KSA", "Orbit_static_CreateFromElements", Elements (-8e6, 0.5));
            s.Fail ("KSA", "Orbit_static_CreateFromElements", Elements (double.NaN, 0.5));
            // A hyperbolic orbit takes either sign of its semi-major axis.
            var hyperbola = Value.ToObject (s.Call ("KSA", "Orbit_static_CreateFromElements", Elements (-8e6, 2)));
            Assert.Equal (8e6, Double (s, "Orbit_get_Periapsis", hyperbola), 1e-3);
            var frame = Read (s, "Body_get_NonRotatingReferenceFrame", Value.ToObject (earth));
            s.Fail ("KSA", "Orbit_static_CreateFromPositionAndVelocity", earth, Value.Vector (0, 0, 0),
                Value.Vector (0, 7000, 0), Value.Double (0), frame);
        }

        /// <summary>
        /// An orbit belongs to the client that made it, and goes when that client disconnects.
        /// </summary>
        [Fact]
        public void CustomOrbitGoesWithItsClient ()
        {
            using var s = new Session ();
            var earth = Value.Object (Body (s, "Earth"));
            var port = (int)((Tomlet.Models.TomlTable)s.Game.Settings.GetArray ("servers").ArrayValues [0]).GetInteger ("tcp_port");
            ulong orbit;
            using (var other = new Client (port)) {
                other.Connect ("Other");
                orbit = Value.ToObject (Wire.Call (other, "KSA", "Orbit_static_CreateFromElements", earth,
                    Value.Double (8e6), Value.Double (0), Value.Double (0), Value.Double (0), Value.Double (0),
                    Value.Double (0), Value.Double (0)));
                Assert.True (Double (s, "Orbit_get_Period", orbit) > 0);
            }
            s.Run (5);
            s.Fail ("KSA", "Orbit_get_Period", Value.Object (orbit));
        }

        /// <summary>
        /// J15: the flight readouts agree with the vehicle's orbit, position and velocity; above
        /// the atmosphere there is no air; the ground turns under the vehicle as time passes.
        /// </summary>
        [Fact]
        public void FlightTelemetryAgreesWithTheVehicleState ()
        {
            using var s = new Session ();
            s.Game.Command ("speed 0");
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var flight = Get (s, "Vehicle_get_Flight", vehicle);
            var earth = Body (s, "Earth");
            var surface = Get (s, "Body_get_ReferenceFrame", earth);
            var orbit = Get (s, "Vehicle_get_Orbit", vehicle);

            var mean = Double (s, "Flight_get_MeanAltitude", flight);
            Assert.Equal (Double (s, "Orbit_get_Radius", orbit) - Double (s, "Body_get_Radius", earth), mean, 1e-3);
            Assert.Equal (mean - Double (s, "Flight_get_Elevation", flight), Double (s, "Flight_get_BedrockAltitude", flight), 6);
            Assert.True (Double (s, "Flight_get_SurfaceAltitude", flight) is var radar && radar > 150000 && radar <= mean + 1, "SurfaceAltitude");

            // Speeds relative to the turning surface.
            var velocity = Vector (s, "Vehicle_Velocity", vehicle, Value.Object (surface));
            var speed = Float (s, "Flight_get_Speed", flight);
            Assert.Equal (Length (velocity), speed, 0);
            var horizontal = Float (s, "Flight_get_HorizontalSpeed", flight);
            var vertical = Float (s, "Flight_get_VerticalSpeed", flight);
            Assert.Equal (speed * speed, horizontal * horizontal + vertical * vertical, speed * speed * 1e-5);
            var prograde = Vector (s, "Flight_Prograde", flight, Value.Object (surface));
            Assert.Equal (1, Dot (prograde, Scale (velocity, 1 / Length (velocity))), 5);
            // Normal to the surface velocity and the position; radial, outwards.
            var at = Vector (s, "Vehicle_Position", vehicle, Value.Object (surface));
            var normal = Cross (at, velocity);
            Assert.Equal (1, Dot (Vector (s, "Flight_Normal", flight, Value.Object (surface)), Scale (normal, 1 / Length (normal))), 5);
            Assert.Equal (1, Dot (Vector (s, "Flight_Radial", flight, Value.Object (surface)), Scale (at, 1 / Length (at))), 3);

            // Position on the ground.
            var position = Read (s, "Vehicle_Position", vehicle, Value.Object (surface));
            var latitude = Double (s, "Flight_get_Latitude", flight);
            Assert.Equal (Double (s, "Body_LatitudeAtPosition", earth, position, Value.Object (surface)), latitude, 6);
            Assert.Equal (Double (s, "Body_LongitudeAtPosition", earth, position, Value.Object (surface)), Double (s, "Flight_get_Longitude", flight), 6);
            Assert.InRange (latitude, -28.6, 28.6);
            Assert.False (string.IsNullOrEmpty (Encode.ToString (Read (s, "Flight_get_Biome", flight))));
            foreach (var angle in new [] { "Pitch", "Heading", "Roll", "AngleOfAttack", "SideslipAngle" })
                Assert.True (float.IsFinite (Float (s, "Flight_get_" + angle, flight)), angle);

            // No air at 200 km, and no impact from a circular orbit.
            foreach (var air in new [] { "StaticPressure", "AtmosphereDensity", "StaticAirTemperature", "SpeedOfSound", "Mach", "DynamicPressure" })
                Assert.True (Float (s, "Flight_get_" + air, flight) == 0, air);
            Assert.True (float.IsNaN (Float (s, "Flight_get_TimeToImpact", flight)));
            // Falling from the apoapsis of an orbit that meets the surface, it impacts at the
            // patch's end.
            var ut = UT (s);
            s.Call ("KSA", "Debug_static_SetOrbit", Value.Object (vehicle), Value.Object (earth), Value.Double (6.4e6),
                Value.Double (0.02), Value.Double (0), Value.Double (0), Value.Double (0), Value.Double (Math.PI), Value.Double (ut));
            var fall = Get (s, "Vehicle_get_Orbit", vehicle);
            Assert.Equal (3, Encode.ToSInt32 (Read (s, "Orbit_get_EndTransition", fall)));
            Assert.Equal (Double (s, "Orbit_get_EndUT", fall) - ut, Float (s, "Flight_get_TimeToImpact", flight), 1e-2);

            var longitude = Double (s, "Flight_get_Longitude", flight);
            s.Game.Command ("speed 1");
            s.Run (30);
            Assert.NotEqual (longitude, Double (s, "Flight_get_Longitude", flight));
        }

        /// <summary>
        /// J16: above the atmosphere the vehicle feels no air; placed in the air by
        /// SimulateAerodynamicForceAt, the force opposes the flow, grows with speed, and has a lift
        /// at an angle to the vehicle's axis but none along it.
        /// </summary>
        [Fact]
        public void AerodynamicForcesActOnlyInTheAir ()
        {
            using var s = new Session ();
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var flight = Get (s, "Vehicle_get_Flight", vehicle);
            var earth = Body (s, "Earth");
            var surface = Get (s, "Body_get_ReferenceFrame", earth);
            Assert.Equal (new double [3], Vector (s, "Flight_AerodynamicForce", flight, Value.Object (surface)));
            Assert.Equal (new double [3], Vector (s, "Flight_AerodynamicTorque", flight, Value.Object (surface)));
            Assert.Equal (0f, Float (s, "Flight_get_Drag", flight));
            Assert.Equal (0f, Float (s, "Flight_get_Lift", flight));

            var radius = Double (s, "Body_get_Radius", earth);
            double[] Force (double altitude, params double[] velocity) =>
                Vector (s, "Flight_SimulateAerodynamicForceAt", flight, Value.Object (earth),
                    Value.Vector (radius + altitude, 0, 0), Value.Vector (velocity), Value.Object (surface));
            var slow = Force (30000, 0, 500, 0);
            var fast = Force (30000, 0, 1000, 0);
            Assert.True (slow [1] < 0 && fast [1] < 0, "The force does not oppose the flow");
            Assert.True (Length (fast) > 2 * Length (slow));
            Assert.Equal (new double [3], Force (300000, 0, 1000, 0));
            // Lift: none flying along the vehicle's axis, some at 45° to it.
            var axis = Scale (Vector (s, "Vehicle_Direction", vehicle, Value.Object (surface)), 1000);
            double Lift (double[] velocity) => Length (Cross (Force (30000, velocity), Unit (velocity)));
            Assert.True (Lift (axis) < 1e-4 * Length (Force (30000, axis)));
            var angled = axis.Zip (Scale (Unit (Cross (axis, new [] { 1.0, 1, 1 })), 1000), (a, b) => a + b).ToArray ();
            Assert.True (Lift (angled) > 0.1 * Length (Force (30000, angled)));
            s.Fail ("KSA", "Flight_SimulateAerodynamicForceAt", Value.Object (flight), Value.Object (0),
                Value.Vector (radius, 0, 0), Value.Vector (0, 1, 0), Value.Object (surface));
        }

        /// <summary>
        /// J19: set to hold an attitude, the auto-pilot takes the present one; given a direction,
        /// it takes its pitch and heading in the surface's axes, turns the vehicle there and Wait
        /// returns once there, as the flight readouts agree; a track mode or a hold replaces the
        /// angles; disengaged, it reports no error.
        /// </summary>
        [Fact]
        public void AutoPilotTurnsTheVehicleToItsTarget ()
        {
            using var s = new Session ();
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var flight = Get (s, "Vehicle_get_Flight", vehicle);
            var pilot = Get (s, "Vehicle_get_AutoPilot", vehicle);
            var p = Value.Object (pilot);
            s.Call ("KSA", "AutoPilot_Engage", p);
            Assert.True (Wire.ToBool (Read (s, "AutoPilot_get_Engaged", pilot)));

            s.Game.Command ("speed 0");
            s.Call ("KSA", "AutoPilot_set_Mode", p, Encode.SInt32 (0));
            Assert.Equal (Float (s, "Flight_get_Pitch", flight), Float (s, "AutoPilot_get_TargetPitch", pilot), 2);
            Assert.Equal (Float (s, "Flight_get_Heading", flight), Float (s, "AutoPilot_get_TargetHeading", pilot), 2);
            Assert.Equal (0, Encode.ToSInt32 (Read (s, "AutoPilot_get_Mode", pilot)));

            // Straight up in the body's axes is a pitch of 90 degrees, to which the vehicle turns
            // (the game sped up for the long turn); along the surface velocity, level and eastwards.
            var earth = Body (s, "Earth");
            var frame = Value.Object (Get (s, "Body_get_ReferenceFrame", earth));
            var up = Vector (s, "Vehicle_Position", vehicle, frame);
            s.Call ("KSA", "AutoPilot_TargetDirection", p, Value.Vector (up), frame);
            Assert.Equal (90, Float (s, "AutoPilot_get_TargetPitch", pilot), 2);
            s.Game.Command ("speed 10");
            s.Call ("KSA", "AutoPilot_Wait", p);
            s.Game.Command ("speed 0");
            up = Vector (s, "Vehicle_Position", vehicle, frame);
            Assert.True (Dot (Vector (s, "Vehicle_Direction", vehicle, frame), Scale (up, 1 / Length (up))) > Math.Cos (1.5 * Math.PI / 180));
            Assert.True (Float (s, "Flight_get_Pitch", flight) > 88.5f);
            var prograde = Vector (s, "Flight_Prograde", flight, frame);
            s.Call ("KSA", "AutoPilot_TargetDirection", p, Value.Vector (prograde), frame);
            Assert.Equal (0, Float (s, "AutoPilot_get_TargetPitch", pilot), 1);
            Assert.InRange (Float (s, "AutoPilot_get_TargetHeading", pilot), 45, 135);
            // Turned there, the vehicle points along its surface velocity: no angle of attack or
            // sideslip.
            s.Game.Command ("speed 10");
            s.Call ("KSA", "AutoPilot_Wait", p);
            s.Game.Command ("speed 0");
            Assert.True (Dot (Vector (s, "Vehicle_Direction", vehicle, frame), Vector (s, "Flight_Prograde", flight, frame)) > Math.Cos (1.5 * Math.PI / 180));
            Assert.InRange (Float (s, "Flight_get_AngleOfAttack", flight), -1.5f, 1.5f);
            Assert.InRange (Float (s, "Flight_get_SideslipAngle", flight), -1.5f, 1.5f);
            Assert.InRange (Float (s, "Flight_get_Heading", flight), Float (s, "AutoPilot_get_TargetHeading", pilot) - 1.5f, Float (s, "AutoPilot_get_TargetHeading", pilot) + 1.5f);
            // The nose raised above the level surface velocity, wings level, is a positive angle
            // of attack.
            s.Call ("KSA", "AutoPilot_set_TargetRoll", p, Value.Float (0));
            s.Call ("KSA", "AutoPilot_set_TargetPitch", p, Value.Float (8));
            s.Game.Command ("speed 10");
            s.Call ("KSA", "AutoPilot_Wait", p);
            s.Game.Command ("speed 0");
            Assert.InRange (Float (s, "Flight_get_Roll", flight), -1.5f, 1.5f);
            Assert.InRange (Float (s, "Flight_get_AngleOfAttack", flight), 6.5f, 9.5f);
            Assert.InRange (Float (s, "Flight_get_SideslipAngle", flight), -1.5f, 1.5f);

            // A track mode replaces the angles; pointed prograde, the vehicle's direction is its
            // velocity in the body's non-rotating frame.
            s.Call ("KSA", "AutoPilot_set_Mode", p, Encode.SInt32 (2));
            Assert.Equal (2, Encode.ToSInt32 (Read (s, "AutoPilot_get_Mode", pilot)));
            Assert.True (float.IsNaN (Float (s, "AutoPilot_get_TargetPitch", pilot)));
            s.Game.Command ("speed 10");
            s.Call ("KSA", "AutoPilot_Wait", p);
            s.Game.Command ("speed 0");
            var inertial = Value.Object (Get (s, "Body_get_NonRotatingReferenceFrame", earth));
            var velocity = Vector (s, "Vehicle_Velocity", vehicle, inertial);
            Assert.True (Dot (Vector (s, "Vehicle_Direction", vehicle, inertial), Scale (velocity, 1 / Length (velocity))) > Math.Cos (1.5 * Math.PI / 180));
            s.Call ("KSA", "AutoPilot_set_Mode", p, Encode.SInt32 (1));
            Assert.Equal (1, Encode.ToSInt32 (Read (s, "AutoPilot_get_Mode", pilot)));
            s.Call ("KSA", "AutoPilot_Disengage", p);
            Assert.False (Wire.ToBool (Read (s, "AutoPilot_get_Engaged", pilot)));
            Assert.True (float.IsNaN (Float (s, "AutoPilot_get_Error", pilot)));
        }

        /// <summary>
        /// The auto-pilot refuses a pitch past ±90 degrees (keeping its target), the mode Other, a
        /// zero direction, an automatic burn with no burn planned, and a wait while disengaged;
        /// a roll of NaN stops tracking the roll.
        /// </summary>
        [Fact]
        public void AutoPilotRefusesWhatItCannotDo ()
        {
            using var s = new Session ();
            s.Game.Command ("speed 0");
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var pilot = Get (s, "Vehicle_get_AutoPilot", vehicle);
            var p = Value.Object (pilot);
            Assert.Contains ("not engaged", s.Fail ("KSA", "AutoPilot_Wait", p).Description);
            s.Call ("KSA", "AutoPilot_set_TargetPitch", p, Value.Float (10));
            s.Fail ("KSA", "AutoPilot_set_TargetPitch", p, Value.Float (91));
            s.Fail ("KSA", "AutoPilot_TargetPitchAndHeading", p, Value.Float (20), Value.Float (float.NaN));
            Assert.Equal (10f, Float (s, "AutoPilot_get_TargetPitch", pilot), 4);
            s.Fail ("KSA", "AutoPilot_set_Mode", p, Encode.SInt32 (10));
            var frame = Value.Object (Get (s, "Vehicle_get_ReferenceFrame", vehicle));
            s.Fail ("KSA", "AutoPilot_TargetDirection", p, Value.Vector (0, 0, 0), frame);
            Assert.Contains ("no burn", s.Fail ("KSA", "AutoPilot_set_AutoBurn", p, Wire.Bool (true)).Description);
            s.Call ("KSA", "AutoPilot_set_TargetRoll", p, Value.Float (30));
            Assert.Equal (30f, Float (s, "AutoPilot_get_TargetRoll", pilot), 4);
            s.Call ("KSA", "AutoPilot_set_TargetRoll", p, Value.Float (float.NaN));
            Assert.True (float.IsNaN (Float (s, "AutoPilot_get_TargetRoll", pilot)));
        }

        /// <summary>
        /// J20: a burn added to the plan has the time and delta-v it was given, which can be
        /// changed; with an active engine it is timed around its time; it sits where the orbit
        /// is at its time; removed, it leaves the plan.
        /// </summary>
        [Fact]
        public void BurnsArePlannedTimedChangedAndRemoved ()
        {
            using var s = new Session ();
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var engine = Value.ToObject (Value.ToList (Read (s, "Vehicle_get_Engines", vehicle)) [0]);
            s.Call ("KSA", "Engine_set_Active", Value.Object (engine), Wire.Bool (true));
            Assert.Empty (Value.ToList (Read (s, "Vehicle_get_Burns", vehicle)));
            var ut = UT (s) + 600;
            var burn = Get (s, "Vehicle_AddBurn", vehicle, Value.Double (ut), Value.Float (100), Value.Float (0), Value.Float (0));
            Assert.Equal (burn, Value.ToObject (Assert.Single (Value.ToList (Read (s, "Vehicle_get_Burns", vehicle)))));
            Assert.Equal (ut, Double (s, "Burn_get_UT", burn), 6);
            Assert.Equal (100f, Float (s, "Burn_get_Prograde", burn));
            s.Call ("KSA", "Burn_set_Normal", Value.Object (burn), Value.Float (50));
            Assert.Equal (Math.Sqrt (100 * 100 + 50 * 50), Float (s, "Burn_get_DeltaV", burn), 3);
            var duration = Float (s, "Burn_get_BurnTime", burn);
            Assert.Equal (Float (s, "Burn_get_DeltaV", burn), Float (s, "Burn_get_RemainingDeltaV", burn), 2);
            Assert.InRange (Float (s, "Burn_get_TimeTo", burn), 500, 600);
            Assert.True (duration > 0);
            Assert.Equal (ut - duration / 2, Double (s, "Burn_get_IgnitionTime", burn), 3);

            s.Game.Command ("speed 0");
            var earth = Body (s, "Earth");
            var frame = Value.Object (Get (s, "Body_get_NonRotatingReferenceFrame", earth));
            var orbit = Get (s, "Vehicle_get_Orbit", vehicle);
            var position = Vector (s, "Burn_Position", burn, frame);
            var expected = Vector (s, "Orbit_PositionAt", orbit, Value.Double (ut), frame);
            Assert.True (Length (position.Zip (expected, (a, b) => a - b).ToArray ()) < 1);
            // The burn's orbit is the one it makes, higher than the vehicle's; a later burn makes
            // its own.
            var after = Double (s, "Orbit_get_Apoapsis", Get (s, "Burn_get_Orbit", burn));
            Assert.True (after > Double (s, "Orbit_get_Apoapsis", orbit) + 1000);
            var second = Get (s, "Vehicle_AddBurn", vehicle, Value.Double (ut + 1200), Value.Float (100), Value.Float (0), Value.Float (0));
            Assert.True (Double (s, "Orbit_get_Apoapsis", Get (s, "Burn_get_Orbit", second)) > after + 1000);
            s.Call ("KSA", "Burn_Remove", Value.Object (second));
            // Prograde along the velocity at the burn, normal along the orbit's normal, radial
            // outwards.
            s.Call ("KSA", "Burn_set_Radial", Value.Object (burn), Value.Float (20));
            var vector = Vector (s, "Burn_BurnVector", burn, frame);
            var velocity = Vector (s, "Orbit_VelocityAt", orbit, Value.Double (ut), frame);
            Assert.Equal (100, Dot (vector, Unit (velocity)), 1);
            Assert.Equal (50, Dot (vector, Unit (Cross (expected, velocity))), 1);
            Assert.Equal (20, Dot (vector, Unit (expected)), 1);
            Assert.Equal (Float (s, "Burn_get_DeltaV", burn), Length (vector), 2);
            Assert.Equal (1, Length (Vector (s, "Burn_Direction", burn, frame)), 6);
            // Before ignition, all of it remains.
            var remaining = Vector (s, "Burn_RemainingBurnVector", burn, frame);
            Assert.True (Length (remaining.Zip (Vector (s, "Burn_BurnVector", burn, frame), (a, b) => a - b).ToArray ()) < 0.01);
            s.Call ("KSA", "AutoPilot_set_AutoBurn", Value.Object (Get (s, "Vehicle_get_AutoPilot", vehicle)), Wire.Bool (true));
            Assert.True (Wire.ToBool (Read (s, "AutoPilot_get_AutoBurn", Get (s, "Vehicle_get_AutoPilot", vehicle))));

            s.Call ("KSA", "Burn_set_UT", Value.Object (burn), Value.Double (ut + 100));
            Assert.Equal (ut + 100, Double (s, "Burn_get_UT", burn), 6);
            s.Call ("KSA", "Burn_Remove", Value.Object (burn));
            Assert.Empty (Value.ToList (Read (s, "Vehicle_get_Burns", vehicle)));
            s.Fail ("KSA", "Burn_get_UT", Value.Object (burn));
        }

        /// <summary>
        /// A burn must be in the future, with a finite delta-v, and its time can only move to
        /// another time in the future.
        /// </summary>
        [Fact]
        public void BurnsRefusePastTimesAndInfiniteChanges ()
        {
            using var s = new Session ();
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var ut = UT (s);
            s.Fail ("KSA", "Vehicle_AddBurn", Value.Object (vehicle), Value.Double (ut - 1), Value.Float (10), Value.Float (0), Value.Float (0));
            s.Fail ("KSA", "Vehicle_AddBurn", Value.Object (vehicle), Value.Double (ut + 600), Value.Float (10), Value.Float (float.NaN), Value.Float (0));
            Assert.Empty (Value.ToList (Read (s, "Vehicle_get_Burns", vehicle)));
            var burn = Get (s, "Vehicle_AddBurn", vehicle, Value.Double (ut + 600), Value.Float (10), Value.Float (0), Value.Float (0));
            s.Fail ("KSA", "Burn_set_UT", Value.Object (burn), Value.Double (ut - 1));
            s.Fail ("KSA", "Burn_set_Radial", Value.Object (burn), Value.Float (float.PositiveInfinity));
            Assert.Equal (ut + 600, Double (s, "Burn_get_UT", burn), 6);
            Assert.Equal (0f, Float (s, "Burn_get_Radial", burn));
        }

        /// <summary>
        /// J21: targeting the moon gives a closest approach on the present patch, no farther than
        /// the moon is now; after a split, the other vehicle and one of its parts can be targeted,
        /// but not the vehicle itself or its own parts, nor the star; clearing the target clears
        /// the approach.
        /// </summary>
        [Fact]
        public void TargetsGiveClosestApproaches ()
        {
            using var s = new Session ();
            var vehicle = Value.ToObject (s.Call ("KSA", "get_ActiveVehicle"));
            var v = Value.Object (vehicle);
            var orbit = Get (s, "Vehicle_get_Orbit", vehicle);
            Assert.True (double.IsNaN (Double (s, "Orbit_get_TimeOfClosestApproach", orbit)));
            var luna = Body (s, "Luna");
            s.Call ("KSA", "Vehicle_set_TargetBody", v, Value.Object (luna));
            Assert.Equal (luna, Get (s, "Vehicle_get_TargetBody", vehicle));
            Assert.Equal (0ul, Get (s, "Vehicle_get_TargetVehicle", vehicle));
            var lunaFrame = Value.Object (Get (s, "Body_get_NonRotatingReferenceFrame", luna));
            var distance = Length (Vector (s, "Vehicle_Position", vehicle, lunaFrame));
            var closest = Double (s, "Orbit_get_TimeOfClosestApproach", orbit);
            Assert.True (double.IsFinite (closest) && closest >= Double (s, "Orbit_get_StartUT", orbit));
            Assert.InRange (Double (s, "Orbit_get_DistanceAtClosestApproach", orbit), 1, distance + 1);
            s.Fail ("KSA", "Vehicle_set_TargetBody", v, Value.Object (Body (s, "Sol")));
            s.Fail ("KSA", "Vehicle_set_TargetVehicle", v, v);

            var decoupler = Value.ToObject (Value.ToList (Read (s, "Vehicle_get_Decouplers", vehicle)) [0]);
            var other = Value.ToObject (Assert.Single (Value.ToList (s.Call ("KSA", "Decoupler_Decouple", Value.Object (decoupler)))));
            s.Call ("KSA", "Vehicle_set_TargetVehicle", v, Value.Object (other));
            Assert.Equal (other, Get (s, "Vehicle_get_TargetVehicle", vehicle));
            Assert.Equal (0ul, Get (s, "Vehicle_get_TargetBody", vehicle));
            Assert.True (Double (s, "Orbit_get_DistanceAtClosestApproach", orbit) >= 0);
            var part = Get (s, "Vehicle_get_RootPart", other);
            s.Call ("KSA", "Vehicle_set_TargetPart", v, Value.Object (part));
            Assert.Equal (part, Get (s, "Vehicle_get_TargetPart", vehicle));
            Assert.Equal (other, Get (s, "Vehicle_get_TargetVehicle", vehicle));
            s.Fail ("KSA", "Vehicle_set_TargetPart", v, Value.Object (Get (s, "Vehicle_get_RootPart", vehicle)));
            s.Call ("KSA", "Vehicle_set_TargetVehicle", v, Value.Object (0));
            Assert.Equal (0ul, Get (s, "Vehicle_get_TargetPart", vehicle));
            Assert.True (double.IsNaN (Double (s, "Orbit_get_DistanceAtClosestApproach", orbit)));
        }
    }
}
