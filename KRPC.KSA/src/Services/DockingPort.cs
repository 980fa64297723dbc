using System;
using System.Collections.Generic;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    [KRPCClass (Service = "KSA")]
    public class DockingPort : Equatable<DockingPort>, IGameObjectState
    {
        readonly global::KSA.DockingPort port;
        private static readonly Action<global::KSA.DockingPort, bool> setHatchOpen =
            Accessor.Method<Action<global::KSA.DockingPort, bool>> (typeof (global::KSA.DockingPort),
                "SetHatchOpen");

        internal DockingPort (Part part, global::KSA.DockingPort port)
        {
            Part = part;
            this.port = port;
        }

        public override bool Equals (DockingPort other)
        {
            // Equality and the hash use the identity of the game port.
            return !ReferenceEquals (other, null) && ReferenceEquals (port, other.port);
        }

        public GameObjectState GameObjectState {
                    get { return Part.GameObjectState; }
                }

        public override int GetHashCode ()
        {
            return port.GetHashCode ();
        }

        /// <summary>
        /// The part the port belongs to.
        /// </summary>
        [KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// Whether the port is docked with another port.
        /// </summary>
        [KRPCProperty]
        public bool Docked {
          get {
            // InternalPart is read only for its side effects, and the value is discarded.
            _ = Part.InternalPart;
            return port.Docked;
          }
        }

        /// <summary>
        /// The part that the port is docked with, or nothing when the port is not docked.
        /// </summary>
        [KRPCProperty (Nullable = true)]
        public Part DockedPart {
            get {
                // There is no connection, or the connection has no other part, when the port is
                // not docked, and null is returned.
                var other = port.Connector.Connection?.OtherPart (Part.InternalPart.FullPart);
                return other == null ? null : new Part (other);
            }
        }

        /// <summary>
        /// Whether the hatch of the port is open. The hatch can only be changed while the port is docked.
        /// </summary>
        [KRPCProperty]
        public bool HatchOpen {
          get {
            _ = Part.InternalPart;
            return port.IsHatchOpen;
          }
          set {
            _ = Part.InternalPart;
            // The hatch can only be changed while docked; this is checked before the setter is
            // used.
            if (!port.Docked)
              throw new InvalidOperationException ("The docking port is not docked");
            if (setHatchOpen == null)
              throw new InvalidOperationException ("The game has no SetHatchOpen method");
            setHatchOpen (port, value);
          }
        }

        /// <summary>
        /// Undocks the port, separating the vehicle from the vehicle that is docked to it.
        /// </summary>
        [KRPCMethod]
        public IList<Vehicle> Undock ()
        {
            var part = Part.InternalPart;
            if (!port.Docked)
                throw new InvalidOperationException ("The docking port is not docked");
            // Vehicles are snapshotted before undocking, so that SeparatedWhen returns only the
            // vehicles created by the separation.
            var existing = new HashSet<global::KSA.Vehicle> (Vehicles.All);
            // Undocking is queued as an input event rather than done directly. The wait below ends
            // once the port reports that it is no longer docked.
            InputEvents.VehicleDockingInputBuffer.Add (new InputEvents.VehicleDockingInputData
            {
                Vehicle = part.Tree.OwningVehicle,
                DockingPort = port,
                Undock = true
            });
            return Vehicles.SeparatedWhen (() => !port.Docked, existing, 10);
        }
    }
}
