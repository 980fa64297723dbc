using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A vehicle design: a named VehicleSave.
    /// </summary>
    [KRPCClass (Service = "KSA")]
    public class VehicleDesign : Equatable<VehicleDesign>, IGameObjectState
    {
        /// <summary>
        /// Names are compared by value, so two instances with the same name refer to the same
        /// design.
        /// </summary>
        internal VehicleDesign (string name)
        {
            Name = name ?? throw new ArgumentNullException (nameof (name));
        }

        public override bool Equals (VehicleDesign other)
        {
            // Equality rests on Name alone, matching the ordinal hash below.
            return other is not null && Name == other.Name;
        }

        /// <summary>
        /// Looks the save up again on every read, so a design deleted since creation reports
        /// Destroyed.
        /// </summary>
        public GameObjectState GameObjectState => Find (Name) is null ? GameObjectState.Destroyed : GameObjectState.Available;

        public override int GetHashCode ()
        {
            return Name.GetHashCode (StringComparison.Ordinal);
        }

        /// <summary>
        /// A base-game save takes precedence over a player save with the same id. Among player
        /// saves the last match wins, because the loop does not stop early. A save with a non-empty
        /// Character is treated as absent.
        /// </summary>
        internal static VehicleSave Find (string name)
        {
            var found = DefaultVehicleSaves.FindSave (name);
            if (found is null)
                foreach (var save in VehicleSaves.AsSpan ())
                    if (save.Id == name)
                        found = save;
            return found is not null && string.IsNullOrEmpty (found.VehicleSaveData.Character) ? found : null;
        }

        internal static List<VehicleDesign> All {
            get {
                var all = new List<VehicleDesign> ();
                // The base-game list is reached through the non-public static Saves property.
                foreach (var save in ((LookupCollection<VehicleSave>)defaultSaves.GetValue (null)).AsSpan ())
                    if (string.IsNullOrEmpty (save.VehicleSaveData.Character))
                        all.Add (new (save.Id));
                foreach (var save in VehicleSaves.AsSpan ()) {
                    // Player saves whose id matches a base-game save are skipped, so that name is
                    // listed once.
                    if (DefaultVehicleSaves.FindSave (save.Id) is not null)
                        continue;
                    if (string.IsNullOrEmpty (save.VehicleSaveData.Character))
                        all.Add (new (save.Id));
                }
                return all;
            }
        }

        static readonly PropertyInfo defaultSaves =
            typeof (DefaultVehicleSaves).GetProperty ("Saves", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Turns a vanished design into the kRPC destroyed-object error.
        /// </summary>
        VehicleSave Save => Find (Name) ?? throw new KRPC.Service.KRPC.ObjectDestroyedException ("The vehicle design no longer exists");

        /// <summary>
        /// Loads a fresh part tree on every call and disposes it afterwards, even if the callback
        /// throws. Tank assignments are applied before the callback reads the tree.
        /// </summary>
        T WithParts<T> (Func<PartTree, T> read)
        {
            var tree = Save.Load (Program.MainViewport) ?? throw new InvalidOperationException ("Failed to load the vehicle design");
            try {
                tree.ApplyTankAssignments ();
                return read (tree);
            } finally {
                tree.Dispose ();
            }
        }

        /// <summary>
        /// The identifier of the design, and the key under which it is stored.
        /// </summary>
        [KRPCProperty]
        public string Name { get; }

        /// <summary>
        /// Whether the design is one of the base game's own, rather than a player design.
        /// </summary>
        [KRPCProperty]
        public bool IsDefault {
            get {
                // Throws if the design no longer exists, rather than reporting false.
                _ = Save;
                return DefaultVehicleSaves.FindSave (Name) is not null;
            }
        }

        /// <summary>
        /// The number of parts in the vehicle.
        /// </summary>
        [KRPCProperty]
        public int PartCount => WithParts (tree => tree.Count);

        /// <summary>
        /// The mass of the vehicle at launch, in kg.
        /// </summary>
        [KRPCProperty]
        public float Mass => WithParts (tree => tree.ComputeInertMassPropertiesAsmb ().Props.Mass
                + tree.ComputePropellantMassPropertiesAsmb ().Props.Mass);

        /// <summary>
        /// The inert mass of the vehicle, without propellant, in kg.
        /// </summary>
        [KRPCProperty]
        public float DryMass => WithParts (tree => tree.ComputeInertMassPropertiesAsmb ().Props.Mass);

        /// <summary>
        /// The vehicle's total design delta-v, in m/s.
        /// </summary>
        [KRPCProperty]
        public float DeltaV => WithParts (tree => {
            // The total is only valid after any pending recomputation has run.
            tree.PerformanceSequences.RecomputeIfDirty ();
            return tree.PerformanceSequences.TotalDeltaV;
        });
    }
}
