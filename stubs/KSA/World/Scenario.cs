// Stands in for the game's new-game setup: the star system (a star, a planet with an atmosphere
// and an ocean, a moon), the kitten roster and one crewed vehicle in low orbit.
using System;
using Brutal.Numerics;

namespace KSA
{
    static class Scenario
    {
        const double Degree = Math.PI / 180;

        /// <summary>
        /// The parts of the vehicle of a new game, top to bottom.
        /// </summary>
        internal static readonly (string Template, int Parent)[] KittyLayout =
            { ("parachute", -1), ("pod", 0), ("decoupler", 1), ("tank", 2), ("engine", 3) };

        /// <summary>
        /// The kittens of a new game; the first two crew the vehicle.
        /// </summary>
        static readonly string[] KittenNames = { "Mittens", "Whiskers", "Socks", "Tigger" };

        /// <summary>
        /// The star system with its bodies at time 0 and no vehicles.
        /// </summary>
        internal static CelestialSystem BuildSystem ()
        {
            var system = new CelestialSystem ();
            var sol = new StellarBody {
                Id = "Sol", Mass = 1.989e30, MeanRadius = 6.957e8, AngularVelocity = 2.865e-6,
                BodyTemplate = new StellarTemplate { SpaceWeather = new SpaceWeather () }
            };
            system.Add (sol);
            var ocean = new OceanReference { Density = new OceanDensity (1025), Level = 0 };
            var earth = new Celestial {
                Id = "Earth", Mass = 5.972e24, MeanRadius = 6.371e6, AngularVelocity = 7.2921e-5, TerrainAmplitude = 4000,
                Cci2Cce = doubleQuat.CreateFromAxisAngle (double3.UnitX, 23.44 * Degree),
                Atmosphere = new PhysicalAtmosphere {
                    Height = 140000, SurfacePressure = 101325, ScaleHeight = 8500, SurfaceTemperature = 288.15,
                    LapseRate = 0.0065, MinimumTemperature = 190, OxygenVolumeFraction = 0.21,
                    Mixture = new AtmosphereMixture { MolarMass = 0.0289644, HeatCapacityRatio = 1.4 }
                },
                Ocean = ocean,
                BodyTemplate = new CelestialTemplate {
                    MagnetosphereReference = new MagnetosphereReference (),
                    OceanReference = ocean,
                    BiomesReference = new BiomesReference ("Ocean", "Lowlands", "Highlands", "Poles")
                }
            };
            earth.BodyTemplate.Locations.Add (new LandmarkReference ("LaunchPad", true));
            earth.BodyTemplate.Locations.Add (new LandmarkReference ("Observatory", false));
            earth.Orbit = Orbit.Create (sol, new OrbitData (UniverseTime.Zero, sol.Mass, 1.471e11, 0.0167, 0, 0, 102.9 * Degree), default);
            system.Add (earth);
            var luna = new Celestial {
                Id = "Luna", Mass = 7.342e22, MeanRadius = 1.7374e6, AngularVelocity = 2.6617e-6, TerrainAmplitude = 3000,
                Cci2Cce = doubleQuat.CreateFromAxisAngle (double3.UnitX, 1.54 * Degree),
                BodyTemplate = new CelestialTemplate { BiomesReference = new BiomesReference ("Ocean", "Lowlands", "Highlands", "Poles") }
            };
            luna.Orbit = Orbit.Create (earth, new OrbitData (UniverseTime.Zero, earth.Mass, 3.633e8, 0.0549, 5.145 * Degree, 0, 0), default);
            system.Add (luna);
            system.HomeBody = earth;
            return system;
        }

        /// <summary>
        /// A new game: the system, the roster, and the vehicle "Kitty I" in a 200 km circular
        /// orbit of the home body, crewed, on a three-day mission in low orbit and back, controlled
        /// and followed by the camera.
        /// </summary>
        internal static void Build ()
        {
            var system = BuildSystem ();
            var roster = new KittenRoster ();
            foreach (var name in KittenNames)
                roster.Kittens.Add (new KittenRosterEntryData (name));
            var earth = system.HomeBody;
            var orbit = Orbit.Create (earth, new OrbitData (UniverseTime.Zero, earth.Mass, earth.MeanRadius + 200000, 0, 28.5 * Degree, 0, 0),
                Color.White.AsByte4);
            var vehicle = new Vehicle ("Kitty I", PartTree.Build (KittyLayout), orbit);
            vehicle.Parts.Mission = new MissionPlan (MissionDestination.LowOrbit, null, MissionArrival.Orbit, MissionTrip.Return, new UniverseTime (3 * 86400));
            system.Add (vehicle);
            Universe.CurrentSystem = system;
            Universe.KittenRoster = roster;
            for (int i = 0; i < 2 && i < vehicle.Crew.Length; i++) {
                var kitten = roster.Kittens[i];
                Vehicle.SetSeatCrew (vehicle.Crew[i], kitten.NameHash, kitten.Name, true);
                kitten.AssignedToVehicle = true;
                kitten.CurrentMissionStartTime = UniverseTime.Zero;
                kitten.MissionCount = 1;
            }
            Program.ControlledVehicle = vehicle;
            Program.MainViewport?.GetCamera ().SetFollow (vehicle, false, false, false);
        }
    }
}
