/*
 * Exposes one decoupler of a part to clients, pairing the game's decoupler with the Part wrapper
 * it was found on. Equality and hashing follow the game decoupler instance. Whether it has fired
 * is worked out each time from its connector rather than stored. Decouple activates it, then waits
 * for the attachment to drop and returns the vehicles that appeared.
 */
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;
using System;
using System.Collections.Generic;

namespace KRPC.KSA.Services
{
    [KRPCClass(Service = "KSA")]
    public class Decoupler : Equatable<Decoupler>, IGameObjectState
    {
        readonly global::KSA.Decoupler decoupler;

        internal Decoupler(Part part, global::KSA.Decoupler decoupler)
        {
            Part = part;
            this.decoupler = decoupler;
        }

        public override bool Equals (Decoupler other)
        {
            return !ReferenceEquals (other, null) && ReferenceEquals (decoupler, other.decoupler);
        }

        public GameObjectState GameObjectState {
                    get { return Part.GameObjectState; }
                }

        public override int GetHashCode ()
        {
            return decoupler.GetHashCode ();
        }

        /// <summary>
        /// The part the decoupler belongs to.
        /// </summary>
        [KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// Whether the decoupler can fire.
        /// </summary>
        [KRPCProperty]
        public bool Enabled {
          get {
            // The value is discarded; the Part getter is read first so that its own checks run
            // before the flag is read.
            _ = Part.InternalPart;
            return decoupler.IsEnabled;
          }
        }

        /// <summary>
        /// Whether the decoupler is decoupled and can no longer be fired.
        /// </summary>
        [KRPCProperty]
        public bool Decoupled {
          get { return !Attached (Part.InternalPart); }
        }

        private bool Attached (global::KSA.Part part)
        {
            // A missing connection, or one with no part on the other side, counts as not attached,
            // so Decoupled reports true.
            return decoupler.Connector.Connection?.OtherPart (part.FullPart) != null;
        }

        /// <summary>
        /// Separates the vehicle from the part that is attached to it.
        /// </summary>
        [KRPCMethod]
        public IList<Vehicle> Decouple ()
        {
            var part = Part.InternalPart;
            if (!decoupler.IsEnabled || !Attached (part))
                throw new InvalidOperationException ("The decoupler cannot fire");
            // Snapshot taken before firing so that the vehicles created by the separation can be
            // told apart from those that already existed.
            var existing = new HashSet<global::KSA.Vehicle> (Vehicles.All);
            decoupler.SetIsActive (part.Tree.OwningVehicle, true);
            return Vehicles.SeparatedWhen (() => !Attached (part), existing, 10);
        }
    }
}
