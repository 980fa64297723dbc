/*
 * Drives a running game through a Session client: each test calls the KSA service's body, orbit,
 * flight and part procedures and checks that their answers agree with one another and with
 * textbook physics. Object ids come back as raw ByteString values, which are passed back unchanged
 * as arguments and compared byte for byte. Before comparing readings taken together, a test sets
 * the game to "speed 0". Between readings that must change, it runs the game at a set speed. Each
 * session is disposed when its test ends.
 */
using System;
using System.Linq;
using Google.Protobuf;
using Xunit;

namespace KRPC.Tests
{
    public class BodyTests
    {
        /// <summary>
        /// J7: the bodies, their family, their physical data, and their motion, which agrees with
        /// their orbits and their spin; the star has no parent.
        /// </summary>
        [Fact]
        public void BodiesPhysicalAndRotationalData ()
        {
            using var s = new Session ();
            // The bodies arrive as a dictionary keyed by name, and the test does not rely on its
            // order, so the next line sorts the keys ordinally before comparing them with Earth,
            // Luna, Sol.
            var bodies = Ksa.Dictionary (s.Call ("KSA", "get_Bodies"));
            Assert.Equal (new [] { "Earth", "Luna", "Sol" }, bodies.Keys.OrderBy (x => x, StringComparer.Ordinal));
            // The ids are kept as raw bytes so that later results, such as a parent or an orbit's
            // body, can be checked with Assert.Equal against them.
            ByteString sol = bodies ["Sol"], earth = bodies ["Earth"], luna = bodies ["Luna"];
            Assert.Equal ("Earth", Encode.ToString (Ksa.Get (s, "Body", "Name", earth)));
            Assert.True (Wire.ToBool (Ksa.Get (s, "Body", "IsStar", sol)));
            Assert.False (Wire.ToBool (Ksa.Get (s, "Body", "IsStar", earth)));
            // The star is the root of the family tree, so both its parent and its orbit come back
            // as null references.
            Assert.True (Ksa.IsNull (Ksa.Get (s, "Body", "Parent", sol)));
            Assert.True (Ksa.IsNull (Ksa.Get (s, "Body", "Orbit", sol)));
            Assert.Equal (sol, Ksa.Get (s, "Body", "Parent", earth));
            Assert.Equal (earth, Ksa.Get (s, "Body", "Parent", luna));
            // Earth's satellites must be exactly Luna, in a one-element list.
            Assert.Equal (new [] { luna }, Value.ToList (Ksa.Get (s, "Body", "Satellites", earth)));
            Assert.Equal (earth, Ksa.Get (s, "Orbit", "Body", Ksa.Get (s, "Body", "Orbit", luna)));

            // The gravitational parameter is G·M; the next check compares it with 6.6743e-11 times
            // the mass, allowing a relative error of one part per million.
            double mu = Ksa.Double (s, "Body", "GravitationalParameter", earth), radius = Ksa.Double (s, "Body", "Radius", earth);
            Ksa.Near (6.6743e-11 * Ksa.Double (s, "Body", "Mass", earth), mu, 1e-6 * mu);
            // Surface gravity is mu / r²; for instance, mu 4e14 and r 6.4e6 give about 9.77.
            Ksa.Near (mu / (radius * radius), Ksa.Float (s, "Body", "SurfaceGravity", earth), 1e-5);
            var spin = Ksa.Float (s, "Body", "RotationalSpeed", earth);
            // Angular speed times period must make one full turn, 2π, within 1e-5.
            Ksa.Near (2 * Math.PI, spin * Ksa.Float (s, "Body", "RotationalPeriod", earth), 1e-5);
            // The moon's sphere of influence lies well inside its distance from the planet, the
            // planet's inside the star's, which is unbounded.
            var lunaOrbit = Ksa.Get (s, "Body", "Orbit", luna);
            // The moon's sphere of influence must be less than half its orbital radius.
            Assert.True (Ksa.Double (s, "Body", "SphereOfInfluence", luna) < Ksa.Double (s, "Orbit", "Radius", lunaOrbit) / 2);
            Assert.True (double.IsPositiveInfinity (Ksa.Double (s, "Body", "SphereOfInfluence", sol)));

            // The game is held still so that the orbit and state-vector reads below describe one
            // moment.
            s.Game.Command ("speed 0");
            var inertial = Ksa.Get (s, "Body", "NonRotatingReferenceFrame", earth);
            var solFrame = Ksa.Get (s, "Body", "NonRotatingReferenceFrame", sol);
            var earthOrbit = Ksa.Get (s, "Body", "Orbit", earth);
            // Earth's distance from the star, measured in the star's non-rotating frame, must
            // match its orbital radius within 1.
            Ksa.Near (Ksa.Double (s, "Orbit", "Radius", earthOrbit), Ksa.Length (Ksa.Vector (s, "Body_Position", earth, solFrame)), 1);
            Ksa.Near (Ksa.Double (s, "Orbit", "Speed", lunaOrbit), Ksa.Length (Ksa.Vector (s, "Body_Velocity", luna, inertial)), 1e-6);
            // Seen from the non-rotating frame, the spin lies wholly on the z axis. In the body's
            // own rotating frame, checked next, the angular velocity is zero.
            Ksa.Near (new [] { 0, 0, (double)spin }, Ksa.Vector (s, "Body_AngularVelocity", earth, inertial), 1e-9);
            Ksa.Near (new double [3], Ksa.Vector (s, "Body_AngularVelocity", earth, Ksa.Get (s, "Body", "ReferenceFrame", earth)), 1e-12);

            // Over a span the planet turns by its spin times the span.
            var before = Ksa.Vector (s, "Body_Rotation", earth, inertial);
            // The start time is read after the first rotation, while the game is still at speed 0,
            // so both refer to the same instant.
            var from = Ksa.UT (s);
            s.Game.Command ("speed 100");
            s.Run (10);
            s.Game.Command ("speed 0");
            var after = Ksa.Vector (s, "Body_Rotation", earth, inertial);
            // The two rotations are compared as quaternions: the angle between them is
            // 2·acos(|q1·q2|). The absolute value treats q and −q as the same rotation. Min(1, …)
            // clamps rounding just above 1, which would make Acos return NaN. For example, a dot
            // product of 0.8776 (cos 0.5) gives a turn of 1 radian.
            var turned = 2 * Math.Acos (Math.Min (1, Math.Abs (before.Zip (after, (a, b) => a * b).Sum ())));
            // The measured angle can never exceed π, so this check holds only while the planet
            // turns less than half a revolution during the run.
            Ksa.Near (spin * (Ksa.UT (s) - from), turned, 1e-6);
        }

        /// <summary>
        /// J8: the atmosphere's figures agree with one another and end at its height; the ocean,
        /// launch sites and biomes; a surface position converts back to its latitude, longitude
        /// and altitude; the surface is no lower than the bedrock or the sea.
        /// </summary>
        [Fact]
        public void AtmosphereOceanAndSurface ()
        {
            using var s = new Session ();
            ByteString earth = Ksa.Body (s, "Earth"), luna = Ksa.Body (s, "Luna");
            Assert.True (Wire.ToBool (Ksa.Get (s, "Body", "HasAtmosphere", earth)));
            Assert.False (Wire.ToBool (Ksa.Get (s, "Body", "HasAtmosphere", luna)));
            // Local helper: calls the Body_ procedure with the body and one altitude in metres,
            // then decodes the float result.
            float At (string method, ByteString body, double altitude) => Wire.ToFloat (s.Call ("KSA", "Body_" + method, body, Value.Double (altitude)));
            var pressure = Ksa.Float (s, "Body", "SeaLevelPressure", earth);
            var density = Ksa.Float (s, "Body", "SeaLevelDensity", earth);
            // The sea-level figures must be exactly the profile's values at altitude 0.
            Assert.Equal (At ("PressureAt", earth, 0), pressure);
            Assert.Equal (At ("DensityAt", earth, 0), density);
            Assert.True (At ("PressureAt", earth, 10000) < pressure && At ("DensityAt", earth, 10000) < density);
            // Scale height H = P / (ρ g); for instance, 101325 / (1.225 · 9.81) ≈ 8430, with an
            // absolute tolerance of 0.01.
            Ksa.Near (pressure / (density * Ksa.Float (s, "Body", "SurfaceGravity", earth)), Ksa.Float (s, "Body", "ScaleHeight", earth), 1e-2);
            // The ideal gas law and the speed of sound, from the temperature and the molar mass.
            var molar = Ksa.Float (s, "Body", "AtmosphereMolarMass", earth);
            var temperature = At ("TemperatureAt", earth, 0);
            // Ideal gas law ρ = P·M / (R·T), with R = 8.314462618 J/(mol·K).
            Ksa.Near (pressure * molar / (8.314462618 * temperature), density, 1e-5);
            var sound = At ("SpeedOfSoundAt", earth, 0);
            Assert.True (sound > 0 && At ("SpeedOfSoundAt", earth, 10000) < sound);
            var oxygen = Ksa.Float (s, "Body", "AtmosphereOxygenFraction", earth);
            Assert.True (oxygen > 0 && oxygen < 1);
            // Height of the atmosphere's top above the surface; the profile must cut off to
            // exactly zero there, but not one unit below.
            var height = Ksa.Double (s, "Body", "AtmosphereRadius", earth) - Ksa.Double (s, "Body", "Radius", earth);
            Assert.True (At ("TemperatureAt", earth, height - 1) > 0);
            Assert.Equal (0f, At ("TemperatureAt", earth, height));
            Assert.Equal (0f, At ("SpeedOfSoundAt", earth, height));
            // An airless body reports zero rather than NaN.
            Assert.Equal (0f, Ksa.Float (s, "Body", "SeaLevelPressure", luna));
            Assert.Equal (0f, Ksa.Float (s, "Body", "ScaleHeight", luna));
            Assert.True (Wire.ToBool (Ksa.Get (s, "Body", "HasOcean", earth)) && Ksa.Float (s, "Body", "OceanDensity", earth) > 0);
            Assert.False (Wire.ToBool (Ksa.Get (s, "Body", "HasOcean", luna)));
            Assert.Equal (new [] { "LaunchPad" }, Value.ToList (Ksa.Get (s, "Body", "LaunchSites", earth)).Select (Encode.ToString));
            var biomes = Value.ToList (Ksa.Get (s, "Body", "Biomes", earth)).Select (Encode.ToString).ToList ();
            Assert.Equal (4, biomes.Count);

            var frame = Ksa.Get (s, "Body", "ReferenceFrame", earth);
            var inertial = Ksa.Get (s, "Body", "NonRotatingReferenceFrame", earth);
            bool ocean = false, land = false;
            // Six places spread over the globe; the one at 80° lies outside the ocean/land rule
            // applied below.
            foreach (var (latitude, longitude) in new [] { (10.0, -170.0), (-35.0, 20.0), (50.0, 135.0), (60.0, 60.0), (-20.0, 95.0), (80.0, 10.0) }) {
                var lat = Value.Double (latitude);
                var lon = Value.Double (longitude);
                // A point on the surface at this latitude and longitude, in Earth's rotating
                // frame. It must convert back to the same angles within 1e-6 and to altitude 0
                // within 1e-3.
                var position = s.Call ("KSA", "Body_SurfacePosition", earth, lat, lon, frame);
                Ksa.Near (latitude, Wire.ToDouble (s.Call ("KSA", "Body_LatitudeAtPosition", earth, position, frame)), 1e-6);
                Ksa.Near (longitude, Wire.ToDouble (s.Call ("KSA", "Body_LongitudeAtPosition", earth, position, frame)), 1e-6);
                Ksa.Near (0, Wire.ToDouble (s.Call ("KSA", "Body_AltitudeAtPosition", earth, position, frame)), 1e-3);
                // The same place given in the non-rotating frame.
                var moved = s.Call ("KSA", "TransformPosition", position, frame, inertial);
                // Only the latitude is checked after moving the point into the non-rotating frame.
                Ksa.Near (latitude, Wire.ToDouble (s.Call ("KSA", "Body_LatitudeAtPosition", earth, moved, inertial)), 1e-6);
                var bedrock = Wire.ToDouble (s.Call ("KSA", "Body_BedrockHeight", earth, lat, lon));
                var surface = Wire.ToDouble (s.Call ("KSA", "Body_SurfaceHeight", earth, lat, lon));
                // The surface is the bedrock or sea level (0), whichever is higher, so under the
                // ocean the surface height is exactly 0.
                Assert.Equal (Math.Max (bedrock, 0), surface);
                var biome = Encode.ToString (s.Call ("KSA", "Body_BiomeAt", earth, lat, lon));
                Assert.Contains (biome, biomes);
                // Below 70° latitude, the Ocean biome occurs exactly where the bedrock lies below
                // sea level. Nearer the poles the biome can be Poles whatever the bedrock, as the
                // −85° check shows.
                if (Math.Abs (latitude) < 70) {
                    Assert.Equal (bedrock < 0, biome == "Ocean");
                    ocean |= bedrock < 0;
                    land |= bedrock > 0;
                }
            }
            // The sample must include both sea and land, otherwise the biome rule above would be
            // tested on one side only.
            Assert.True (ocean && land);
            Assert.Equal ("Poles", Encode.ToString (s.Call ("KSA", "Body_BiomeAt", earth, Value.Double (-85), Value.Double (0))));
        }

        /// <summary>
        /// J9: the star's activity cycle, eruptions and the storms and radiation they bring; a
        /// planet has no cycle of its own; the figures agree with one another as time goes by.
        /// </summary>
        [Fact]
        public void SpaceWeatherEruptionsAndRadiation ()
        {
            using var s = new Session ();
            ByteString sol = Ksa.Body (s, "Sol"), earth = Ksa.Body (s, "Earth");
            var vehicle = Ksa.Vehicle (s);
            // A planet has no activity cycle: NaN time to the turn, zero activity, no active
            // regions and no eruptions.
            Assert.True (float.IsNaN (Ksa.Float (s, "Body", "TimeToSolarActivityTurn", earth)));
            Assert.Equal (0f, Ksa.Float (s, "Body", "SolarActivity", earth));
            Assert.Equal (0, Encode.ToSInt32 (Ksa.Get (s, "Body", "ActiveRegionCount", earth)));
            Assert.Empty (Value.ToList (Ksa.Get (s, "Body", "RecentCoronalMassEjections", earth)));

            // Some days on, at the start of the cycle.
            s.Game.Command ("speed 1e7");
            s.Run (3);
            s.Game.Command ("speed 0");
            var now = Ksa.UT (s);
            var activity = Ksa.Float (s, "Body", "SolarActivity", sol);
            // Near the start of the cycle, activity must be positive but below 0.01, and rising.
            Assert.True (activity > 0 && activity < 0.01, "activity " + activity);
            Assert.True (Wire.ToBool (Ksa.Get (s, "Body", "SolarActivityRising", sol)));
            Assert.True (Ksa.Float (s, "Body", "CoronalMassEjectionsPerDay", sol) > 0);
            Assert.True (Encode.ToSInt32 (Ksa.Get (s, "Body", "ActiveRegionCount", sol)) > 0);
            var turn = Ksa.Float (s, "Body", "TimeToSolarActivityTurn", sol);
            s.Game.Command ("speed 100000");
            s.Run (6);
            s.Game.Command ("speed 0");
            var later = Ksa.UT (s);
            // The time to the turn counts down one for one with game time; the tolerance is one
            // millionth of the first reading.
            Ksa.Near (turn - (later - now), Ksa.Float (s, "Body", "TimeToSolarActivityTurn", sol), 1e-6 * turn);

            var recent = Value.ToList (Ksa.Get (s, "Body", "RecentCoronalMassEjections", sol));
            Assert.NotEmpty (recent);
            foreach (var eruption in recent) {
                Assert.Equal (sol, Ksa.Get (s, "CoronalMassEjection", "Star", eruption));
                var arrival = Wire.ToDouble (s.Call ("KSA", "CoronalMassEjection_ArrivalTime", eruption, vehicle));
                var band = Wire.ToFloat (s.Call ("KSA", "CoronalMassEjection_ArrivalUncertainty", eruption, vehicle));
                // Arrival time and uncertainty are either both NaN or both numbers. When they are
                // numbers, the arrival lies after the current time.
                Assert.Equal (double.IsNaN (arrival), float.IsNaN (band));
                Assert.True (double.IsNaN (arrival) || (arrival > later && band >= 0));
            }
            var flight = Ksa.Get (s, "Vehicle", "Flight", vehicle);
            foreach (var eruption in Value.ToList (Ksa.Get (s, "Flight", "IncomingCoronalMassEjections", flight)))
                Assert.True (Wire.ToDouble (s.Call ("KSA", "CoronalMassEjection_ArrivalTime", eruption, vehicle)) > later);

            // The storm level follows the Dst index on the G scale, the radiation storm level the
            // proton flux on the S scale.
            var dst = Ksa.Float (s, "Body", "DstIndex", earth);
            // The storm level is the count of thresholds the Dst magnitude reaches; for instance,
            // Dst 120 reaches 50 and 100, giving level 2.
            Assert.Equal (new [] { 50, 100, 200, 350, 500 }.Count (x => dst >= x), Encode.ToSInt32 (Ksa.Get (s, "Body", "GeomagneticStormLevel", earth)));
            var flux = Ksa.Float (s, "Flight", "ProtonFlux", flight);
            // The radiation storm level uses the same count over proton flux thresholds; for
            // instance, a flux of 250 reaches 10 and 100, giving level 2.
            Assert.Equal (new [] { 10, 100, 1e3, 1e4, 1e5 }.Count (x => flux >= x), Encode.ToSInt32 (Ksa.Get (s, "Flight", "RadiationStormLevel", flight)));
            Assert.True (Ksa.Float (s, "Flight", "SolarWindSpeed", flight) > 0);
            Assert.True (Ksa.Float (s, "Flight", "SolarWindPressure", flight) > 0);
            Assert.False (float.IsNaN (Ksa.Float (s, "Flight", "SolarWindNorthwardField", flight)));

            var dose = Ksa.Float (s, "Flight", "DoseRate", flight);
            Assert.True (dose > 0);
            Assert.True (Ksa.Float (s, "Flight", "OrbitAverageDoseRate", flight) > 0);
            // A part's shield only lets part of the dose through.
            foreach (var part in Value.ToList (Ksa.Get (s, "Vehicle", "Parts", vehicle))) {
                var partDose = Ksa.Float (s, "Part", "DoseRate", part);
                // Each part's dose is positive and never more than the vehicle's dose.
                Assert.True (partDose > 0 && partDose <= dose, "part dose " + partDose + " of " + dose);
                var cover = Ksa.Float (s, "Part", "TankCover", part);
                Assert.True (cover >= 0 && cover <= 1);
                Assert.True (Ksa.Float (s, "Part", "ShieldMass", part) > 0 && Ksa.Float (s, "Part", "ShieldArealDensity", part) > 0);
            }
        }
    }
}
