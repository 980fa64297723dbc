using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Refers to a kitten (astronaut) on the roster of the current game save
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public class Kitten : Equatable<Kitten>, IGameObjectState
    {
        /// <summary>
        /// The kitten is identified only by its name. The roster entry is looked up again on every
        /// access, so a kitten removed from the roster shows up as destroyed.
        /// </summary>
        readonly string name;

        internal Kitten (string name)
        {
            // A null name is rejected here, so Equals and GetHashCode can use the name without
            // null checks.
            this.name = name ?? throw new System.ArgumentNullException(nameof(name));
        }

        /// <summary>
        /// Uses ordinal string equality, which matches the ordinal hash in GetHashCode.
        /// </summary>
        public override bool Equals (Kitten other) => other != null && name == other.name;

        public GameObjectState GameObjectState =>
            Find(name) == null ? GameObjectState.Destroyed : GameObjectState.Alive;

        public override int GetHashCode () => name.GetHashCode(System.StringComparison.Ordinal);

        /// <summary>
        /// Returns null while no star system is loaded or the roster is missing, so callers treat
        /// that state as "kitten gone".
        /// </summary>
        internal static KittenRosterEntryData Find (string name) =>
            Universe.CurrentSystem == null ? null : Universe.KittenRoster?.Find(name);

        /// <summary>
        /// Every member that reads Entry throws ObjectDestroyedException once the kitten leaves the
        /// roster, instead of returning stale data.
        /// </summary>
        internal KittenRosterEntryData Entry =>
            Find(name) ?? throw new KRPC.Service.KRPC.ObjectDestroyedException("The kitten no longer exists");

        /// <summary>
        /// Name of the kitten
        /// </summary>
        [KRPCProperty]
        public string Name
        {
            // Reading Entry only checks that the kitten still exists. The cached name is returned.
            get { _ = Entry; return name; }
        }

        /// <summary>
        /// Index of the kitten on the roster
        /// </summary>
        [KRPCProperty]
        public int RosterIndex =>
            Universe.KittenRoster.Kittens.IndexOf(Entry);

        /// <summary>
        /// Seat the kitten is assigned to, if any
        /// </summary>
        [KRPCProperty(Nullable = true)]
        public Seat Seat
        {
            get
            {
                // Seats record a name hash, not a name. All vehicles are scanned and the first
                // seat with a matching hash wins.
                var hash = Entry.NameHash;
                foreach (var vehicle in Vehicles.All)
                {
                    foreach (var seat in vehicle.Crew)
                    {
                        if (seat.AssignedKittenHash == hash)
                            return new Seat(new Part(seat.Parent.FullPart), seat);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Vehicle the kitten is aboard, if any
        /// </summary>
        [KRPCProperty(Nullable = true)]
        public Vehicle Vehicle => Seat?.Part.Vehicle;

        /// <summary>
        /// Whether the kitten was killed in action
        /// </summary>
        [KRPCProperty]
        public bool KilledInAction => Entry.Kia;

        /// <summary>
        /// Cause of death of a kitten killed in action, otherwise <c>null</c>
        /// </summary>
        [KRPCProperty(Nullable = true)]
        public DeathCause? CauseOfDeath
        {
            // The stored cause is reported only for killed kittens. Otherwise it is null.
            get { var k = Entry; return k.Kia ? k.CauseOfDeath.Map<DeathCause>() : null; }
        }

        /// <summary>
        /// Duration since the given life support commodity last reached zero, in seconds
        /// </summary>
        [KRPCMethod]
        public float TimeWithout (LifeSupportSupply supply) =>
            (float)Entry.Condition.GetTimeWithout((global::KSA.LifeSupportSupply)(byte)supply, Universe.GetElapsedTime())
                .Seconds();

        /// <summary>
        /// Current condition of the given life support commodity
        /// </summary>
        [KRPCMethod]
        public KittenCondition Condition (LifeSupportSupply supply) =>
            Entry.Condition.GetRung((global::KSA.LifeSupportSupply)(byte)supply, Universe.GetElapsedTime()).Map<KittenCondition>();

        /// <summary>
        /// Time until the condition of the given life support commodity changes, in seconds.
        /// Infinite if the condition never changes.
        /// </summary>
        [KRPCMethod]
        public float TimeToNextCondition (LifeSupportSupply supply)
        {
            var time = Entry.Condition.GetTimeToNextRung(
                (global::KSA.LifeSupportSupply)(byte)supply, Universe.GetElapsedTime(), out _);
            // The game's end-of-time marker becomes positive infinity instead of a huge number of
            // seconds.
            return time.IsEndOfTime() ? float.PositiveInfinity : (float)time.Seconds();
        }

        /// <summary>
        /// Worst condition among all life support commodities
        /// </summary>
        [KRPCProperty]
        public KittenCondition WorstCondition =>
            Entry.Condition.GetWorstRung(Universe.GetElapsedTime(), out _).Map<KittenCondition>();

        /// <summary>
        /// Whether the kitten is incapacitated, by injury or radiation sickness
        /// </summary>
        [KRPCProperty]
        public bool Incapacitated =>
            Entry.Condition.IsIncapacitated(Universe.GetElapsedTime());

        /// <summary>
        /// Number of missions the kitten has been on, past and present
        /// </summary>
        [KRPCProperty]
        public int MissionCount => Entry.MissionCount;

        /// <summary>
        /// Time already spent on all missions, in seconds, including the current mission
        /// </summary>
        [KRPCProperty]
        public float MissionTime
        {
            get
            {
                var k = Entry;
                // The stored total covers finished missions only. The running mission is added
                // while the kitten is assigned and has a valid start time. For example, 3600 s
                // stored plus a mission started 600 s ago gives 4200 s.
                var total = ((UniverseTime)k.TotalMissionTime).Seconds();
                if (k.AssignedToVehicle && k.CurrentMissionStartTime.IsValid())
                    total += (Universe.GetElapsedTime() - (UniverseTime)k.CurrentMissionStartTime).Seconds();
                return (float)total;
            }
        }

        /// <summary>
        /// Distance the kitten traveled on missions, in meters.
        /// </summary>
        [KRPCProperty]
        public float DistanceTraveled => (float)Entry.TravelledMeters.InMeters();

        /// <summary>
        /// Fastest speed the kitten reached on a mission, in meters per second
        /// </summary>
        [KRPCProperty]
        public float FastestSpeed => (float)Entry.FastestSpeed.InMeters();

        /// <summary>
        /// Dose of radiation from recent exposures which has not yet been replaced by the
        /// kitten's body, in KRADs
        /// </summary>
        [KRPCProperty]
        public float AcuteDose => (float)Entry.GetAcuteDose(Universe.GetElapsedTime()).Value();

        /// <summary>
        /// Total dose of radiation the kitten has received over all missions, in KRADs
        /// </summary>
        [KRPCProperty]
        public float LifetimeDose => (float)Entry.LifetimeDose.Value();

        /// <summary>
        /// Rate at which the kitten is receiving radiation, in RADs per hour
        /// </summary>
        [KRPCProperty]
        public float DoseRate => (float)Entry.DoseRate.Value();

        /// <summary>
        /// Time until the kitten develops radiation sickness without a dose rate reduction, in
        /// seconds. Zero if the kitten already has radiation sickness. Infinite if the kitten will
        /// not develop radiation sickness.
        /// </summary>
        [KRPCProperty]
        public float TimeToRadiationSickness => TimeUntil(Entry.RadiationSicknessAt);

        /// <summary>
        /// Time until the kitten is killed by radiation sickness without a dose rate reduction, in
        /// seconds. Zero if the kitten is already dead. Infinite if the kitten will survive.
        /// </summary>
        [KRPCProperty]
        public float TimeToLethalDose => TimeUntil(Entry.LethalDoseAt);

        /// <summary>
        /// Maps end of time to infinity and clamps past times to zero. For example, a threshold at
        /// 900 s read at 1000 s gives 0, not -100.
        /// </summary>
        private static float TimeUntil (global::KSA.UniverseTime time) =>
            time.IsEndOfTime() ? float.PositiveInfinity
                : (float)System.Math.Max(0, (time - Universe.GetElapsedTime()).Seconds());

        /// <summary>
        /// Whether the kitten has radiation sickness
        /// </summary>
        [KRPCProperty]
        public bool RadiationSickness =>
            Entry.HasRadiationSickness(Universe.GetElapsedTime());

        /// <summary>
        /// Time until the kitten's body has replaced its blood and is fit to fly, in seconds.
        /// Zero if the kitten is already fit to fly.
        /// </summary>
        [KRPCProperty]
        public float TimeUntilFitToFly =>
            (float)Entry.GetTimeUntilFitToFly(Universe.GetElapsedTime());

        /// <summary>
        /// Time until the kitten has fully recovered, in seconds. Zero if the kitten has fully
        /// recovered.
        /// </summary>
        [KRPCProperty]
        public float RecoveryTime =>
            (float)Entry.GetRecoveryTime(Universe.GetElapsedTime());

        /// <summary>
        /// Whether the kitten is retired and unavailable for missions
        /// </summary>
        [KRPCProperty]
        public bool Retired => Entry.Retired;

        /// <summary>
        /// Looks up the EVA object by the kitten's name. Any object with that name that is not a
        /// KittenEva counts as not on EVA.
        /// </summary>
        internal KittenEva Eva =>
            Universe.CurrentSystem?.All.TryGet(name, out var astro) == true
                ? astro as KittenEva : null;

        private KittenEva EvaOrThrow
        {
            // Entry is checked first, so a removed kitten raises ObjectDestroyedException rather
            // than "not on EVA".
            get { _ = Entry; return Eva ?? throw new System.InvalidOperationException(
                "The kitten is not on EVA"); }
        }

        /// <summary>
        /// Whether the kitten is on an EVA
        /// </summary>
        [KRPCProperty]
        public bool OnEva
        {
            get { _ = Entry; return Eva != null; }
        }

        /// <summary>
        /// Make the kitten go on an EVA from its current seat
        /// </summary>
        [KRPCMethod]
        public void GoOnEva ()
        {
            var seat = Seat ?? throw new System.InvalidOperationException("The kitten is not in a seat");
            var host = seat.Part.InternalVehicle;
            // Refuses the known blocking reasons before any EVA request is made. Any other check
            // result goes on to the request.
            switch (host.CheckEva(Entry, seat.InternalSeat))
            {
            case EvaCheck.Incapacitated: throw new System.InvalidOperationException("The kitten is incapacitated");
            case EvaCheck.NotFitToFly: throw new System.InvalidOperationException("The kitten is too weak to go on EVA");
            case EvaCheck.NoSupplies: throw new System.InvalidOperationException(
                "The habitat zone has no supplies to fill the kitten's suit");
            }
            // Only these request results are errors. Any other result is treated as accepted, and
            // the roster update is then awaited.
            switch (EVADoor.PerformEvaForSeat(host, seat.InternalSeat))
            {
            case EvaRequest.NoSeat:
            case EvaRequest.NoKitten: throw new System.InvalidOperationException("The kitten is not in the seat");
            case EvaRequest.NoDoor: throw new System.InvalidOperationException("The vehicle has no EVA hatch");
            }
            // The kitten's state is applied to the roster during the game physics update
            WaitFor(() => OnEva, "The kitten did not go on EVA", 10);
        }

        /// <summary>
        /// Whether the kitten can go on an EVA from its current seat
        /// </summary>
        [KRPCProperty]
        public bool CanGoOnEva
        {
            get
            {
                var seat = Seat;
                if (seat == null) return false;
                var host = seat.Part.InternalVehicle;
                // CheckEva does not cover the hatch, so at least one EVA door module is also
                // required. This matches the NoDoor error in GoOnEva.
                return host.CheckEva(Entry, seat.InternalSeat) == EvaCheck.Ok && !host.Parts.EVADoors.Modules.IsEmpty;
            }
        }

        /// <summary>
        /// Life support of the suit the kitten is in
        /// </summary>
        [KRPCProperty(Nullable = true)]
        public LifeSupport LifeSupport
        {
            // A null zone makes LifeSupport forecast the suit vehicle as a whole.
            get { _ = Entry; var eva = Eva; return eva == null ? null : new LifeSupport(new Vehicle(eva), null); }
        }

        /// <summary>
        /// Make the kitten board the vehicle nearby, through its EVA hatch and into a free seat
        /// </summary>
        [KRPCMethod]
        public Vehicle Board ()
        {
            var eva = EvaOrThrow;
            var (status, host, door) = eva.FindBoardTarget();
            if (status != global::KSA.BoardTargetStatus.Ok)
                throw new System.InvalidOperationException("No EVA hatch with a free seat is in range");
            // The boarding is performed during the game physics update
            global::KSA.InputEvents.KittenBoardBuffer.Add(new global::KSA.InputEvents.KittenBoardData
            {
                Kitten = eva,
                Host = host,
                Door = door
            });
            // The kitten's EVA object is destroyed in the process
            return WaitFor(() => !OnEva, () => new Vehicle(host), "The kitten did not board the vehicle", 10);
        }

        /// <summary>
        /// Whether the kitten is on an EVA with an EVA hatch with a free seat within range to board
        /// </summary>
        [KRPCProperty]
        public bool CanBoard
        {
            get { _ = Entry; return Eva?.FindBoardTarget().Status == global::KSA.BoardTargetStatus.Ok; }
        }

        /// <summary>
        /// Throws when the suit has no habitat to hold supplies, so both counts below fail the same
        /// way.
        /// </summary>
        private global::KSA.Habitat Cargo =>
            EvaCarry.FindCargo(EvaOrThrow.Parts)
            ?? throw new System.InvalidOperationException("The kitten has no space to carry supplies");

        /// <summary>
        /// Number of meals the kitten is carrying
        /// </summary>
        [KRPCProperty]
        public int CarriedMeals
        {
            get
            {
                var eva = EvaOrThrow;
                return EvaCarry.Count(Cargo, eva.Parts.Moles.States).Meals;
            }
        }

        /// <summary>
        /// Number of scrubber canisters the kitten is carrying
        /// </summary>
        [KRPCProperty]
        public int CarriedCanisters
        {
            get
            {
                var eva = EvaOrThrow;
                return EvaCarry.Count(Cargo, eva.Parts.Moles.States).Canisters;
            }
        }

        /// <summary>
        /// Make the kitten take supplies from a habitat into the EVA suit
        /// </summary>
        [KRPCMethod]
        public void Take (Habitat habitat, int meals = 0, int canisters = 0) =>
            Carry(habitat, global::KSA.CarryDirection.Taking, meals, canisters);

        /// <summary>
        /// Make the kitten stow supplies from the EVA suit into a habitat
        /// </summary>
        [KRPCMethod]
        public void Stow (Habitat habitat, int meals = 0, int canisters = 0) =>
            Carry(habitat, global::KSA.CarryDirection.Stowing, meals, canisters);

        /// <summary>
        /// Whether the kitten can carry supplies to and from the habitat
        /// </summary>
        [KRPCMethod]
        public bool CanCarry (Habitat habitat)
        {
            // Entry is read so that a removed kitten throws rather than returning false. A kitten
            // not on EVA returns false.
            if (habitat == null) throw new System.ArgumentNullException(nameof(habitat));
            _ = Entry;
            var eva = Eva;
            return eva != null
                && eva.CheckCarry(habitat.Part.InternalVehicle, habitat.InternalHabitat) == CarryCheck.Ok;
        }

        private void Carry (Habitat habitat, CarryDirection direction, int meals, int canisters)
        {
            if (habitat == null) throw new System.ArgumentNullException(nameof(habitat));
            if (meals < 0 || canisters < 0)
                throw new System.ArgumentException("The number of meals and canisters must not be negative");
            var eva = EvaOrThrow;
            var vehicle = habitat.Part.InternalVehicle;
            var internalHabitat = habitat.InternalHabitat;
            switch (eva.CheckCarry(vehicle, internalHabitat))
            {
            case CarryCheck.Disabled: throw new System.InvalidOperationException("Life support is disabled");
            case CarryCheck.NoSpace: throw new System.InvalidOperationException(
                "The kitten has no space to carry supplies");
            case CarryCheck.NotFitToFly: throw new System.InvalidOperationException(
                "The kitten is too weak to carry supplies");
            case CarryCheck.NoStorage: throw new System.InvalidOperationException(
                "The habitat does not store supplies");
            case CarryCheck.OutOfReach: throw new System.InvalidOperationException("The habitat is out of reach");
            }
            // Zero amounts return only after all the checks above, so a zero-amount call still
            // tells the caller whether carrying is possible.
            if (meals == 0 && canisters == 0) return;
            // The counts are recorded before queuing so the wait below can see the physics update
            // apply the transfer.
            var before = (CarriedMeals, CarriedCanisters);
            // The transfer is performed during the game physics update
            global::KSA.InputEvents.KittenCarryBuffer.Add(new global::KSA.InputEvents.KittenCarryData
            {
                Kitten = eva,
                Host = vehicle,
                Habitat = internalHabitat,
                Direction = direction,
                Load = new CarryLoad(meals, canisters)
            });
            // Waits up to 10 updates for either carried count to change from the recorded counts.
            Waits.Until(() => (CarriedMeals, CarriedCanisters) != before, 10);
        }

        /// <summary>
        /// Checks the condition now. If it is not met, a YieldException makes kRPC rerun this
        /// continuation on a later update. A budget of 10 gives up to 11 checks, and the error is
        /// thrown once the budget reaches 0.
        /// </summary>
        static void WaitFor (System.Func<bool> condition, string error, int updates)
        {
            if (condition()) return;
            if (updates == 0) throw new System.InvalidOperationException(error);
            throw new KRPC.Service.YieldException<System.Action>(() => WaitFor(condition, error, updates - 1));
        }

        /// <summary>
        /// Same retry scheme, but result is evaluated only once the condition holds.
        /// </summary>
        static T WaitFor<T> (System.Func<bool> condition, System.Func<T> result, string error, int updates)
        {
            if (condition()) return result();
            if (updates == 0) throw new System.InvalidOperationException(error);
            throw new KRPC.Service.YieldException<System.Func<T>>(() => WaitFor(condition, result, error, updates - 1));
        }

        /// <summary>
        /// The EVA locomotion mode the kitten is in
        /// </summary>
        [KRPCProperty]
        public LocomotionMode LocomotionMode => EvaOrThrow.LocomotionState.Mode.Map<LocomotionMode>();

        /// <summary>
        /// The position of the kitten, in meters, in the given reference frame. If the kitten is in
        /// a seat, the position of the seat.
        /// </summary>
        [KRPCMethod]
        public System.Tuple<double, double, double> Position (ReferenceFrame referenceFrame)
        {
            // Off EVA, the seat's part position is used. A kitten neither on EVA nor seated
            // throws.
            var eva = Eva;
            return eva == null ? SeatOrThrow.Part.Position(referenceFrame)
                : Vectors.ToTuple(referenceFrame.PositionFromEcl(eva.GetPositionEcl()));
        }

        /// <summary>
        /// The velocity of the kitten, in meters per second, in the given reference frame. If the
        /// kitten is in a seat, the velocity of the part the seat is on.
        /// </summary>
        [KRPCMethod]
        public System.Tuple<double, double, double> Velocity (ReferenceFrame referenceFrame)
        {
            var eva = Eva;
            return eva == null ? SeatOrThrow.Part.Velocity(referenceFrame)
                : Vectors.ToTuple(referenceFrame.VelocityFromEcl(eva.GetPositionEcl(), eva.GetVelocityEcl()));
        }

        /// <summary>
        /// Shared by Position and Velocity for the case of a kitten neither seated nor on EVA.
        /// </summary>
        private Seat SeatOrThrow => Seat ?? throw new System.InvalidOperationException(
            "The kitten is neither in a seat nor on EVA");
    }
}
