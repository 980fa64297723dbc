using System;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Service.KRPC;
using KRPC.Utils;
using KSA;
using HabitatLib = global::KSA.Habitat;
using VehicleLib = global::KSA.Vehicle;
using InvalidOperationException = KRPC.Service.KRPC.InvalidOperationException;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A module with habitat storage and life support systems.
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public class Habitat : Equatable<Habitat>, IGameObjectState
    {
        /// <summary>
        /// The module is held directly. Whether it still exists is judged through Part, which
        /// InternalHabitat checks before handing the module out.
        /// </summary>
        readonly HabitatLib module;

        internal Habitat(Part part, HabitatLib module)
        {
            Part = part;
            this.module = module;
        }

        /// <summary>
        /// Builds the Part wrapper from the module's FullPart, so Part always refers to the part
        /// that owns this module.
        /// </summary>
        internal static Habitat Of(HabitatLib module) => new(new(module.FullPart), module);

        /// <inheritdoc/>
        public override bool Equals(Habitat? other) =>
            other != null &&
            module == other.module;

        /// <inheritdoc/>
        public GameObjectState GameObjectState => Part.GameObjectState;

        /// <inheritdoc/>
        public override int GetHashCode() => module.GetHashCode();

        /// <summary>
        /// The part of the module.
        /// </summary>
        /// <returns>The part.</returns>
        [KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// Every member that reads game data goes through here, so a removed part raises an error
        /// instead of the cached module being used.
        /// </summary>
        internal HabitatLib InternalHabitat
        {
            get
            {
                // Check that the part still exists:
                _ = Part.InternalPart;

                return module;
            }
        }

        /// <summary>
        /// Meals and Canisters are counted against these states, which belong to the part's vehicle
        /// as a whole.
        /// </summary>
        ReadOnlySpan<MoleState> MoleStates => Part.InternalVehicle.Parts.Moles.States;

        /// <summary>
        /// The habitat zone that the habitat's part is in.
        /// </summary>
        /// <returns>The habitat zone.</returns>
        [KRPCProperty]
        public HabitatZone Zone
        {
            get
            {
                var vehicle = Part.InternalVehicle;
                // The vehicle's habitat zones are built first so that Zone is read from up-to-date
                // zones.
                vehicle.Parts.EnsureHabitatZones();
                var zone = InternalHabitat.Zone ?? throw new InvalidOperationException("The habitat is in no habitat zone");
                // A zone is identified by its lead habitat. This gives equal HabitatZone objects
                // whichever habitat of the zone it was reached from.
                return new(new Vehicle(vehicle), zone.Lead);
            }
        }

        /// <summary>
        /// The habitat's internal volume where kittens live, in cubic metres.
        /// </summary>
        /// <returns>The volume.</returns>
        [KRPCProperty]
        public float HabitableVolume => InternalHabitat.HabitableVolume;

        /// <summary>
        /// The habitat's internal storage volume not used for living space or for resources, in cubic metres.
        /// </summary>
        /// <returns>The volume.</returns>
        [KRPCProperty]
        public float StorageVolume => InternalHabitat.StorageVolume;

        /// <summary>
        /// The number of meals stored in the habitat.
        /// </summary>
        /// <returns>The number of meals.</returns>
        [KRPCProperty]
        public int Meals => InternalHabitat.CountMeals(MoleStates);

        /// <summary>
        /// The number of carbon dioxide canisters stored in the habitat.
        /// </summary>
        /// <returns>The number of canisters.</returns>
        [KRPCProperty]
        public int Canisters => InternalHabitat.CountCanisters(MoleStates);

        /// <summary>
        /// The capacity for meals in the habitat.
        /// </summary>
        /// <returns>The capacity.</returns>
        [KRPCProperty]
        public int MealCapacity
        {
            get
            {
                // ComputeFullLoad yields both capacities. Each property keeps one and discards the
                // other.
                InternalHabitat.ComputeFullLoad(out int meals, out _);
                return meals;
            }
        }

        /// <summary>
        /// The capacity for carbon dioxide canisters in the habitat.
        /// </summary>
        /// <returns>The capacity.</returns>
        [KRPCProperty]
        public int CanisterCapacity
        {
            get
            {
                InternalHabitat.ComputeFullLoad(out _, out int canisters);
                return canisters;
            }
        }

        /// <summary>
        /// Move supplies from the habitat to another one in the same habitat zone.
        /// </summary>
        /// <param name="to">
        /// The habitat to move the supplies to.
        /// </param>
        /// <param name="meals">
        /// The number of meals to move.
        /// </param>
        /// <param name="canisters">
        /// The number of carbon dioxide canisters to move.
        /// </param>
        [KRPCMethod]
        public void Transfer(Habitat to, int meals = 0, int canisters = 0)
        {
            // Argument checks run before any game state is read, so bad input fails the same way
            // whatever state the game is in.
            if (to is null)
                throw new ArgumentNullException(nameof(to));
            if (meals < 0 || canisters < 0)
                throw new ArgumentException("The number of meals and canisters must not be negative");

            var from = InternalHabitat;
            var hab = to.InternalHabitat;
            // Compared after resolving both habitats, so a removed part on either side fails
            // first.
            if (from == hab) throw new ArgumentException("The habitats are the same");
            var vehicle = Part.InternalVehicle;
            // Zones must be current before the two habitats' zones are compared below.
            vehicle.Parts.EnsureHabitatZones();
            if (!Universe.Rules.LifeSupport) throw new InvalidOperationException("Life support is disabled");
            var zone = from.Zone;
            // A habitat in no zone counts as not sharing a zone, even when both are in no zone.
            if (zone == null || zone != hab.Zone) throw new InvalidOperationException("The habitats are in different habitat zones");
            // Someone in the zone must be able to carry the supplies at the current time. The two
            // failure kinds give different errors.
            var supplier = VehicleLib.FindSupplyCarrier(zone, Universe.GetElapsedTime());
            if (supplier == VehicleLib.SupplyCarrier.Unavailable) throw new InvalidOperationException("The habitat zone has no crew to move the supplies");
            if (supplier == VehicleLib.SupplyCarrier.Incapacitated) throw new InvalidOperationException("The crew of the habitat zone are incapacitated");

            // A transfer of zero of both passes every check above and then does nothing, so it
            // still reports an impossible transfer.
            if (meals == 0 && canisters == 0)
                return;

            // Taken before queuing, so the wait below can tell when the game has applied the
            // transfer.
            var before = (Meals, Canisters);

            // The game applies the transfer itself when it processes the buffer, not during this
            // call.
            InputEvents.HabitatTransferBuffer.Add(new InputEvents.HabitatTransferData()
            {
                Vehicle = vehicle,
                From = from,
                To = hab,
                Meals = meals,
                Canisters = canisters,
            });

            // Returns once this habitat's counts differ from the snapshot, bounded by the 10
            // passed to Waits.Until.
            Waits.Until(() => (Meals, Canisters) != before, 10);
        }
    }
}
