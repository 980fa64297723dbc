// Stands in for the game's flight-software integration (kFS): the per-vehicle host of a flight
// computer, the game tables programs are built against, and the memory layout of a computer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using KSA.Kfs.Host;
using KSA.Kfs.Host.Views;

namespace KSA.Kfs
{
    /// <summary>
    /// The flight-software host of one vehicle: its computer and the memory layout programs are
    /// built for.
    /// </summary>
    public class KfsVehicleHost
    {
        static readonly ConditionalWeakTable<Vehicle, KfsVehicleHost> hosts = new ();

        KfsVehicleHost (Vehicle vehicle)
        {
            Computer = new VehicleComputer (vehicle.Parts.Root);
        }

        /// <summary>
        /// The host of the vehicle, made on first use; the same object on every call.
        /// </summary>
        public static KfsVehicleHost For (Vehicle vehicle) => hosts.GetValue (vehicle, v => new KfsVehicleHost (v));

        public VehicleComputer Computer { get; }

        public MemoryLayout Layout { get; } = new MemoryLayout ();

        /// <summary>
        /// Called when kFS is switched off: every program lets go of its vehicle.
        /// </summary>
        public static void HandBackAtFlagOff ()
        {
            foreach (var entry in hosts)
                entry.Value.Computer.HandBack ();
        }

        /// <summary>
        /// Runs once per frame on the flight thread, from Universe.ExecuteNextVehicleSolvers: each
        /// computer runs its queued requests, then its program ticks for dt seconds of game time.
        /// </summary>
        internal static void TickAll (double dt)
        {
            foreach (var entry in hosts)
                entry.Value.Computer.Tick (dt, KfsPrototype.Enabled);
        }
    }

    /// <summary>
    /// Sizes of a flight computer's memories, in bytes.
    /// </summary>
    public class MemoryLayout
    {
        public int RamSize { get; } = 256;

        public int ImageSize { get; } = 4096;
    }

    /// <summary>
    /// What the game offers programs: the variable types, each with its kind and size in bytes.
    /// </summary>
    public class GameTables
    {
        public IReadOnlyDictionary<string, (LeafKind Kind, int Size)> Types { get; } = new Dictionary<string, (LeafKind, int)> {
            ["f32"] = (LeafKind.Float, 4), ["f64"] = (LeafKind.Float, 8), ["bool"] = (LeafKind.Bool, 1),
            ["i8"] = (LeafKind.SInt, 1), ["i16"] = (LeafKind.SInt, 2), ["i32"] = (LeafKind.SInt, 4), ["i64"] = (LeafKind.SInt, 8),
            ["u8"] = (LeafKind.UInt, 1), ["u16"] = (LeafKind.UInt, 2), ["u32"] = (LeafKind.UInt, 4), ["u64"] = (LeafKind.UInt, 8),
        };
    }

    public static class KfsIntegration
    {
        public static GameTables Tables { get; } = new GameTables ();
    }
}

namespace KSA.Kfs.Vm
{
    /// <summary>
    /// Why a computer (re)starts its program.
    /// </summary>
    public enum ResetCause
    {
        Start,
        Manual
    }
}
