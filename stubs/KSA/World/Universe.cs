// Stands in for the game's universe clock and simulation loop (Universe), its rules and
// constants (the documents folder), and the input event buffers that the game applies each frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA
{
    public static class Constants
    {
        /// <summary>
        /// The folder for settings, saves, designs and screenshots: the environment variable
        /// KSA_DATA_DIR, else a KSA folder in the temporary folder. Created on first use.
        /// </summary>
        public static string DocumentsFolderPath
        {
            get {
                var path = Environment.GetEnvironmentVariable ("KSA_DATA_DIR");
                if (string.IsNullOrEmpty (path))
                    path = Path.Combine (Path.GetTempPath (), "KSA");
                Directory.CreateDirectory (path);
                return path;
            }
        }
    }

    /// <summary>
    /// Game rules chosen for the universe.
    /// </summary>
    public class UniverseRules
    {
        public bool LifeSupport { get; set; } = true;
        public bool Radiation { get; set; } = true;
    }

    /// <summary>
    /// The universe: game time, which advances by the frame time × the simulation speed, the
    /// current star system, and the vehicle solvers run once per frame.
    /// </summary>
    public static partial class Universe
    {
        static double elapsedSeconds;
        static UniverseTime? warpTarget;
        static double speedBeforeWarp = 1;

        /// <summary>
        /// Simulation speed while auto warping: game seconds per real second.
        /// </summary>
        public const double AutoWarpSpeed = 100000;

        public static CelestialSystem CurrentSystem { get; set; }
        public static UniverseRules Rules { get; set; } = new ();
        public static KittenRoster KittenRoster { get; set; } = new ();
        public static double SimulationSpeed { get; private set; } = 1;
        public static bool DisplayVelocityDebugArrows { get; set; }

        public static IEnumerable<StellarBody> Stars =>
            CurrentSystem?.All.OfType<StellarBody> () ?? Enumerable.Empty<StellarBody> ();

        public static double GetElapsedSeconds () => elapsedSeconds;
        public static UniverseTime GetElapsedTime () => new (elapsedSeconds);
        internal static void SetElapsedSeconds (double seconds) => elapsedSeconds = seconds;

        public static bool IsPaused () => SimulationSpeed == 0;

        /// <summary>
        /// Sets the speed; 0 pauses. The flag (whether the player is told) has no effect here.
        /// </summary>
        public static void SetSimulationSpeed (double speed, bool notify)
        {
            SimulationSpeed = Math.Max (0, speed);
        }

        public static bool IsAutoWarpActive => warpTarget.HasValue;

        /// <summary>
        /// Warps to a time, then restores the former speed.
        /// </summary>
        public static void AutoWarpTo (UniverseTime target, int mode, bool notify)
        {
            if (!warpTarget.HasValue)
                speedBeforeWarp = SimulationSpeed;
            warpTarget = target;
            SimulationSpeed = AutoWarpSpeed;
        }

        public static void AutoWarpStop (bool notify)
        {
            if (!warpTarget.HasValue)
                return;
            warpTarget = null;
            SetSimulationSpeed (speedBeforeWarp, notify);
        }

        /// <summary>
        /// The hovered viewport's camera follows the object; a vehicle becomes the controlled one.
        /// </summary>
        public static void FollowInHoveredViewport (IFollowable target)
        {
            Program.MainViewport.GetCamera ().SetFollow (target, false, false, false);
            if (target is Vehicle vehicle)
                Program.ControlledVehicle = vehicle;
        }

        /// <summary>
        /// One frame of the simulation: starts the frame's drawing, applies the queued input events, advances game time by
        /// the frame time × the simulation speed (stopping at an auto-warp target) and moves every
        /// vehicle over that step.
        /// </summary>
        [MethodImpl (MethodImplOptions.NoInlining)]
        public static void ExecuteNextVehicleSolvers (double dt)
        {
            // A new frame: the shapes drawn for the last one are dropped.
            Program.GizmosRenderer?.Clear ();
            if (CurrentSystem == null)
                return;
            InputEvents.Apply (CurrentSystem);
            ApplyModuleInputs ();
            double step = dt * SimulationSpeed;
            if (warpTarget.HasValue && elapsedSeconds + step >= warpTarget.Value.Seconds ()) {
                step = Math.Max (0, warpTarget.Value.Seconds () - elapsedSeconds);
                AutoWarpStop (false);
            }
            elapsedSeconds += step;
            foreach (var vehicle in CurrentSystem.All.OfType<Vehicle> ().ToArray ()) {
                SolveModules (vehicle, step);
                vehicle.Solve (step);
            }
            Kfs.KfsVehicleHost.TickAll (step);
        }

        /// <summary>
        /// Applies the module input buffers (resources, docking, transfers, boarding, carrying).
        /// </summary>
        static partial void ApplyModuleInputs ();

        /// <summary>
        /// Runs the part modules of a vehicle over a game-time step, before it moves.
        /// </summary>
        static partial void SolveModules (Vehicle vehicle, double dt);

        /// <summary>
        /// A new game: the default star system, its vehicle and the kitten roster, at time 0.
        /// </summary>
        public static void NewGame ()
        {
            warpTarget = null;
            SimulationSpeed = 1;
            elapsedSeconds = 0;
            Scenario.Build ();
        }

        /// <summary>
        /// Replaces the universe with the one in a save file.
        /// </summary>
        [MethodImpl (MethodImplOptions.NoInlining)]
        public static void DeserializeSave (string path)
        {
            warpTarget = null;
            SaveFile.Read (path);
        }
    }

    /// <summary>
    /// A buffer of input events, applied by the simulation at the start of the next frame.
    /// </summary>
    public class InputBuffer<T>
    {
        readonly List<T> items = new ();

        public void Add (T item) => items.Add (item);

        /// <summary>
        /// Takes the queued events, leaving the buffer empty.
        /// </summary>
        public List<T> Drain ()
        {
            var result = new List<T> (items);
            items.Clear ();
            return result;
        }
    }

    public struct VehicleDestroyData
    {
        public Vehicle Vehicle { get; init; }
    }

    /// <summary>
    /// Player and debug actions queued for the next frame.
    /// </summary>
    public static class InputEvents
    {
        public struct TeleportInputData
        {
            public Vehicle Vehicle { get; init; }
            public doubleQuat? Body2Cce { get; init; }
            public double3? BodyRates { get; init; }
            public Orbit Orbit { get; init; }
        }

        public struct VehicleResourcesChangeData
        {
            public Vehicle Vehicle { get; init; }
            public bool Refill { get; init; }
            public bool Empty { get; init; }
        }

        public struct CreateVehicleData
        {
            public CelestialSystem System { get; init; }
            public IParentBody Parent { get; init; }
            public string Id { get; init; }
            public doubleQuat Body2Cce { get; init; }
            public double3 BodyRates { get; init; }
            public Part Root { get; init; }
            public Orbit Orbit { get; init; }
        }

        public struct VehicleExplodeData
        {
            public Vehicle Vehicle { get; init; }
        }

        public struct VehicleDockingInputData
        {
            public Vehicle Vehicle { get; init; }
            public DockingPort DockingPort { get; init; }
            public bool Undock { get; init; }
        }

        public struct HabitatTransferData
        {
            public Vehicle Vehicle { get; init; }
            public Habitat From { get; init; }
            public Habitat To { get; init; }
            public int Meals { get; init; }
            public int Canisters { get; init; }
        }

        public struct KittenBoardData
        {
            public KittenEva Kitten { get; init; }
            public Vehicle Host { get; init; }
            public EVADoor Door { get; init; }
        }

        public struct KittenCarryData
        {
            public KittenEva Kitten { get; init; }
            public Vehicle Host { get; init; }
            public Habitat Habitat { get; init; }
            public CarryDirection Direction { get; init; }
            public CarryLoad Load { get; init; }
        }

        public static InputBuffer<TeleportInputData> TeleportInputBuffer { get; } = new ();
        public static InputBuffer<VehicleResourcesChangeData> VehicleResourcesChangeBuffer { get; } = new ();
        public static InputBuffer<CreateVehicleData> CreateVehicleBuffer { get; } = new ();
        public static InputBuffer<VehicleExplodeData> VehicleExplodeBuffer { get; } = new ();
        public static InputBuffer<VehicleDockingInputData> VehicleDockingInputBuffer { get; } = new ();
        public static InputBuffer<HabitatTransferData> HabitatTransferBuffer { get; } = new ();
        public static InputBuffer<KittenBoardData> KittenBoardBuffer { get; } = new ();
        public static InputBuffer<KittenCarryData> KittenCarryBuffer { get; } = new ();
        public static InputBuffer<VehicleDestroyData> VehicleDestroyBuffer { get; } = new ();

        /// <summary>
        /// Applies the queued teleports, new vehicles, explosions and removals.
        /// </summary>
        internal static void Apply (CelestialSystem system)
        {
            foreach (var e in TeleportInputBuffer.Drain ()) {
                if (e.Orbit != null)
                    e.Vehicle.SetOrbit (e.Orbit);
                if (e.Body2Cce.HasValue)
                    e.Vehicle.Body2Cce = e.Body2Cce.Value.Normalized ();
                if (e.BodyRates.HasValue)
                    e.Vehicle.BodyRates = e.BodyRates.Value;
            }
            foreach (var e in CreateVehicleBuffer.Drain ()) {
                var target = e.System ?? system;
                if (e.Root?.Tree == null || e.Orbit == null || string.IsNullOrEmpty (e.Id) || target.All.TryGet (e.Id, out _))
                    continue;
                var vehicle = new Vehicle (e.Id, e.Root.Tree, e.Orbit) {
                    Body2Cce = e.Body2Cce,
                    BodyRates = e.BodyRates
                };
                target.Add (vehicle);
            }
            foreach (var e in VehicleExplodeBuffer.Drain ())
                e.Vehicle?.Remove ();
            foreach (var e in VehicleDestroyBuffer.Drain ())
                e.Vehicle?.Remove ();
        }
    }
}
