/*
 * Lets clients read the two parts a game fuel link joins and read or change its flow direction and
 * whether it is enabled. Every accessor first looks the link up again in its owning vehicle's link
 * list through List. If the vehicle no longer exists or the link is not listed, the state reads as
 * Destroyed and accessors throw ObjectDestroyedException. Changes go through the list's SetFlow
 * and SetEnabled, not through the link itself.
 */
using System;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Service.KRPC;
using KRPC.Utils;

namespace KRPC.KSA.Services {

    /// <summary>
    /// A fuel link: propellant transfer between the tanks of two attached parts.
    /// Obtained from <see cref="Part.FuelLinks"/>.
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public class FuelLink : Equatable<FuelLink>, IGameObjectState {

        readonly global::KSA.FuelLink link;

        internal FuelLink (global::KSA.FuelLink link) {
            this.link = link;
        }

        /// <inheritdoc/>
        public override bool Equals (FuelLink other) => other is not null && link == other.link;

        /// <inheritdoc/>
        public GameObjectState GameObjectState =>
            InList ? GameObjectState.Ready : GameObjectState.Destroyed;

        /// <inheritdoc/>
        public override int GetHashCode () => link.GetHashCode ();

        private global::KSA.FuelLinkList List {
            get {
                // Returns null when PartA has no tree, its vehicle no longer exists, or the link
                // is not among the list's links; a link is only found by == against each listed
                // entry.
                var vehicle = link.PartA.Tree?.OwningVehicle;
                if (vehicle is null || !Vehicles.Exists (vehicle))
                    return null;
                var list = link.PartA.Tree.FuelLinks;
                foreach (var other in list.Links)
                    if (other == link)
                        return list;
                return null;
            }
        }

        private bool InList => List is not null;

        private global::KSA.FuelLinkList InternalList =>
            List ?? throw new ObjectDestroyedException ($"The fuel link no longer exists");

        /// <summary>
        /// The first attached part, owning the link.
        /// </summary>
        [KRPCProperty]
        public Part PartA {
            get {
                // The discarded read throws if the link is gone, before a Part is wrapped.
                _ = InternalList;
                return new Part (link.PartA);
            }
        }

        /// <summary>
        /// The second attached part.
        /// </summary>
        [KRPCProperty]
        public Part PartB {
            get {
                _ = InternalList;
                return new Part (link.PartB);
            }
        }

        /// <summary>
        /// The transfer direction.
        /// </summary>
        [KRPCProperty]
        public FuelLinkFlow Flow {
            get {
                _ = InternalList;
                return (FuelLinkFlow)link.Flow;
            }
            set {
                // Rejects numbers that name no FuelLinkFlow member before the value is cast
                // through byte to the game's enum.
                if (!Enum.IsDefined (value))
                    throw new ArgumentOutOfRangeException (nameof (value));
                InternalList.SetFlow (link, (global::KSA.FuelLinkFlow)(byte)value);
            }
        }

        /// <summary>
        /// Whether the link transfers propellant.
        /// </summary>
        [KRPCProperty]
        public bool Enabled {
            get {
                _ = InternalList;
                return link.Enabled;
            }
            set {
                InternalList.SetEnabled (link, value);
            }
        }
    }
}
