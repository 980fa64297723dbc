using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Service.KRPC;
using KRPC.Utils;
using KSA;
using HabitatLib = global::KSA.Habitat;
using HabitatZoneLib = global::KSA.HabitatZone;
using ZoneLink = global::KSA.ZoneLink;

namespace KRPC.KSA.Services
{
#pragma warning disable CA1822 // Mark members as static

    /// <summary>
    /// A habitat zone in a vehicle.
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public class HabitatZone : Equatable<HabitatZone>, IGameObjectState
    {
        /// <summary>
        /// The zone object is not kept. Only the vehicle and the lead habitat are kept, and the
        /// zone is looked up again on each use.
        /// </summary>
        readonly Vehicle vehicle;
        readonly HabitatLib lead;

        internal HabitatZone(Vehicle vehicle, HabitatLib lead)
        {
            this.vehicle = vehicle;
            this.lead = lead;
        }

        /// <inheritdoc/>
        public override bool Equals(HabitatZone? other) =>
            other != null &&
            lead == other.lead;

        /// <inheritdoc/>
        public GameObjectState GameObjectState
        {
            get
            {
                // When the vehicle is gone, its state is reported as it is.
                var state = vehicle.GameObjectState;
                if (state != GameObjectState.Existent)
                    return state;
                // While the vehicle exists, the zone counts as destroyed once no current zone has
                // this lead.
                return Find() is null ? GameObjectState.Destroyed : GameObjectState.Existent;
            }
        }

        /// <inheritdoc/>
        public override int GetHashCode() => lead.GetHashCode();

        /// <summary>
        /// Rebuilds zones if needed, then scans them in a line for the lead. Returns null if the
        /// lead no longer leads any zone, for example after zones are split or merged.
        /// </summary>
        HabitatZoneLib? Find()
        {
            var zones = vehicle.InternalVehicle.Parts.EnsureHabitatZones();
            for (int i = 0; i < zones.Length; ++i)
            {
                var zone = zones[i];
                if (zone.Lead == lead) return zone;
            }
            return null;
        }

        /// <summary>
        /// Every member that reads zone data goes through here, so a vanished zone raises
        /// ObjectDestroyedException.
        /// </summary>
        internal HabitatZoneLib InternalZone => Find() ?? throw new ObjectDestroyedException("The habitat zone no longer exists");

        /// <summary>
        /// The vehicle that the habitat zone is in.
        /// </summary>
        /// <returns>The vehicle.</returns>
        [KRPCProperty]
        public Vehicle Vehicle => vehicle;

        /// <summary>
        /// The parts in the habitat zone.
        /// </summary>
        /// <returns>The parts.</returns>
        [KRPCProperty(Nullable = false)]
        public IList<Part> Parts => [.. InternalZone.Parts.Select(part => new Part(part))];

        /// <summary>
        /// The habitats in the habitat zone.
        /// </summary>
        /// <returns>The habitats.</returns>
        [KRPCProperty(Nullable = false)]
        public IList<Habitat> Habitats => [.. InternalZone.Habitats.Select(Habitat.Of)];

        /// <summary>
        /// The seats in the habitat zone.
        /// </summary>
        /// <returns>The seats.</returns>
        [KRPCProperty(Nullable = false)]
        public IList<Seat> Seats => [.. InternalZone.Seats.Select(seat => new Seat(new(seat.Parent.FullPart), seat))];

        /// <summary>
        /// The mission supplies.
        /// </summary>
        /// <returns>The supplies.</returns>
        [KRPCProperty(Nullable = true)]
        public MissionSupplies? MissionSupplies => Services.MissionSupplies.Compute(this) is null ? null : new(this);

        /// <summary>
        /// The number of kittens assigned to the current scenario of the habitat zone.
        /// </summary>
        /// <param name="leg">The mission leg.</param>
        /// <returns>The number of kittens taking part, or zero if none.</returns>
        [KRPCMethod]
        public int PlannedKittens(MissionLeg leg)
        {
            var zone = InternalZone;
            // The cast maps the service's MissionLeg to the game's by numeric value, so the two
            // enums must keep matching values.
            return global::KSA.CrewPlan.GetKittens(zone, (global::KSA.MissionLeg)leg, zone.CountKittens());
        }

        /// <summary>
        /// The habitat zones that this habitat zone is linked to.
        /// </summary>
        /// <returns>The habitat zones.</returns>
        [KRPCProperty(Nullable = false)]
        public IList<HabitatZone> LinkedZones => [.. InternalZone.Links.Select(link => new HabitatZone(vehicle, link.Zone.Lead))];

        /// <summary>
        /// The docking ports connecting this habitat zone to another one.
        /// </summary>
        /// <param name="zone">
        /// Another habitat zone.
        /// </param>
        /// <returns>The docking ports.</returns>
        [KRPCMethod(Nullable = false)]
        public IList<DockingPort> HatchesTo(HabitatZone zone)
        { 
            if (zone is null)
                throw new ArgumentNullException(nameof(zone));
            // Reading zone.InternalZone first makes a vanished target zone raise
            // ObjectDestroyedException before the link lookup.
            ZoneLink? link = InternalZone.FindLink(zone.InternalZone);
            if (!link.HasValue)
                throw new ArgumentException("The zone is not linked to this one");
            return [.. link.Value.Hatches.Select(port => new DockingPort(new(port.Parent.FullPart), port))];
        }

        /// <summary>
        /// The kittens in the habitat zone.
        /// </summary>
        /// <returns>The kittens.</returns>
        [KRPCProperty(Nullable = false)]
        public IList<Kitten> Crew => [.. Seats.Select(seat => seat.Kitten).Where(kitten => kitten is not null)];

        /// <summary>
        /// The habitable volume in cubic metres.
        /// </summary>
        /// <returns>The volume.</returns>
        [KRPCProperty]
        public float HabitableVolume => InternalZone.HabitableVolume;

        /// <summary>
        /// The storage volume with sections not used for habitation or resources in cubic metres.
        /// </summary>
        /// <returns>The volume.</returns>
        [KRPCProperty]
        public float StorageVolume => InternalZone.StorageVolume;

        /// <summary>
        /// The life support state.
        /// </summary>
        /// <returns>The life support state.</returns>
        [KRPCProperty]
        public LifeSupport LifeSupport => new(vehicle, this);
    }
#pragma warning restore CA1822
}
