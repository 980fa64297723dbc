// Stands in for the game's life support: the air outside, the forecast of each habitat zone's
// air, scrubber canisters, water and meals for its kittens, their use each frame (and the
// kittens' condition when a supply runs out), and the crew events to come.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSA
{
    public enum LifeSupportSupply : byte
    {
        Air,
        Scrubber,
        Water,
        Food
    }

    public enum LifeSupportLevel
    {
        Ok,
        Low,
        Critical,
        Out
    }

    /// <summary>
    /// The air outside a vehicle.
    /// </summary>
    public enum OutsideAir
    {
        NoAtmosphere,
        NoOxygen,
        TooThin,
        Breathable
    }

    /// <summary>
    /// The supplies of a habitat zone and how long they last its kittens.
    /// </summary>
    public struct LifeSupportForecast
    {
        const double Day = 86400;

        /// <summary>
        /// Use per kitten and second of air (kg), water (kg), meals and canisters.
        /// </summary>
        internal static readonly double [] UsePerKitten = { 0.84 / Day, 0.5 / Day, 2.5 / Day, 3 / Day };

        /// <summary>
        /// Time left under which a supply is low, and critical.
        /// </summary>
        internal const double LowSeconds = 3 * Day;
        const double CriticalSeconds = Day;

        readonly bool sealedCabin;
        readonly bool disabled;

        /// <summary>
        /// A forecast for kittens with amounts of supplies; a cabin that is not sealed breathes
        /// breathable outside air; with life support disabled nothing runs out.
        /// </summary>
        public LifeSupportForecast (int kittens, float airMass, float waterMass, int meals, int canisters,
            bool sealedCabin, OutsideAir outsideAir, bool disabled)
        {
            Kittens = kittens;
            AirMass = airMass;
            WaterMass = waterMass;
            Meals = meals;
            Canisters = canisters;
            OutsideAir = outsideAir;
            this.sealedCabin = sealedCabin;
            this.disabled = disabled;
            Zone = 0;
        }

        public int Kittens { get; }

        /// <summary>
        /// Number of the zone.
        /// </summary>
        public int Zone { get; internal set; }

        public float AirMass { get; }

        public float WaterMass { get; }

        public int Meals { get; }

        internal int Canisters { get; }

        internal OutsideAir OutsideAir { get; }

        internal bool BreathesOutside => !sealedCabin && OutsideAir == OutsideAir.Breathable;

        UniverseTime Lasting (LifeSupportSupply supply, double amount)
        {
            if (disabled || Kittens <= 0 || supply == LifeSupportSupply.Air && BreathesOutside)
                return UniverseTime.EndOfTime;
            return new UniverseTime (amount / (Kittens * UsePerKitten [(int)supply]));
        }

        public UniverseTime AirRemaining => Lasting (LifeSupportSupply.Air, AirMass);

        public UniverseTime ScrubberRemaining => Lasting (LifeSupportSupply.Scrubber, Canisters);

        public UniverseTime WaterRemaining => Lasting (LifeSupportSupply.Water, WaterMass);

        public UniverseTime FoodRemaining => Lasting (LifeSupportSupply.Food, Meals);

        internal UniverseTime Remaining (LifeSupportSupply supply) => supply switch {
            LifeSupportSupply.Air => AirRemaining,
            LifeSupportSupply.Scrubber => ScrubberRemaining,
            LifeSupportSupply.Water => WaterRemaining,
            _ => FoodRemaining
        };

        /// <summary>
        /// The supply that runs out first.
        /// </summary>
        public LifeSupportSupply FindLimitSupply ()
        {
            var limit = LifeSupportSupply.Air;
            foreach (LifeSupportSupply supply in Enum.GetValues (typeof (LifeSupportSupply)))
                if (Remaining (supply) < Remaining (limit))
                    limit = supply;
            return limit;
        }

        /// <summary>
        /// Time until the first supply runs out.
        /// </summary>
        public UniverseTime LevelRemaining => Remaining (FindLimitSupply ());

        public LifeSupportLevel Level
        {
            get {
                double left = LevelRemaining.Seconds ();
                return left >= LowSeconds ? LifeSupportLevel.Ok : left >= CriticalSeconds ? LifeSupportLevel.Low
                    : left > 0 ? LifeSupportLevel.Critical : LifeSupportLevel.Out;
            }
        }

        /// <summary>
        /// Time until the level drops a step; the end of time once out or when nothing runs out.
        /// </summary>
        public UniverseTime TimeToNextLevel
        {
            get {
                var left = LevelRemaining;
                if (left.IsEndOfTime ())
                    return left;
                return Level switch {
                    LifeSupportLevel.Ok => left - new UniverseTime (LowSeconds),
                    LifeSupportLevel.Low => left - new UniverseTime (CriticalSeconds),
                    LifeSupportLevel.Critical => left,
                    _ => UniverseTime.EndOfTime
                };
            }
        }

        public static double ToSeconds (UniverseTime time) => time.IsEndOfTime () ? double.PositiveInfinity : time.Seconds ();
    }

    /// <summary>
    /// The life support of vehicles.
    /// </summary>
    public static class LifeSupport
    {
        /// <summary>
        /// Adds the forecast of each habitat zone of a tree, from given mole states; the kittens
        /// are those seated (or the one in an EVA suit), or those planned for a leg when the plan is a <see cref="MissionLeg"/>.
        /// </summary>
        public static void ComputeZoneForecasts (PartTree tree, ReadOnlySpan<MoleState> states, object crewPlan,
            bool sealedCabin, OutsideAir outsideAir, List<LifeSupportForecast> forecasts)
        {
            foreach (var zone in tree.EnsureHabitatZones ()) {
                var parts = zone.Parts.ToHashSet ();
                double air = 0, water = 0, meals = 0, canisters = 0;
                foreach (var state in states) {
                    if (!parts.Contains (state.Mole.Part))
                        continue;
                    var substance = state.Mole.SubstancePhase;
                    if (substance == SubstancePhase.Air)
                        air += state.Mass;
                    else if (substance == SubstancePhase.Water)
                        water += state.Mass;
                    else if (substance == SubstancePhase.Meal)
                        meals += state.Mass;
                    else if (substance == SubstancePhase.Canister)
                        canisters += state.Mass;
                }
                int kittens = crewPlan is MissionLeg leg ? CrewPlan.GetKittens (zone, leg, zone.CountKittens ()) : zone.CountKittens ();
                forecasts.Add (new LifeSupportForecast (kittens, (float)air, (float)water, SubstancePhase.Meal.Count (meals),
                    SubstancePhase.Canister.Count (canisters), sealedCabin, outsideAir, !Universe.Rules.LifeSupport) { Zone = zone.Number });
            }
        }

        /// <summary>
        /// The forecast that runs out first, crewed zones before empty ones.
        /// </summary>
        public static LifeSupportForecast FindWorst (List<LifeSupportForecast> forecasts) =>
            forecasts.OrderBy (forecast => forecast.Kittens == 0)
                .ThenBy (forecast => LifeSupportForecast.ToSeconds (forecast.LevelRemaining)).FirstOrDefault ();

        /// <summary>
        /// The air a mission flies in: that outside a vehicle still waiting to launch, else none.
        /// </summary>
        public static OutsideAir GetFlightAir (PartTree tree)
        {
            var vehicle = tree.OwningVehicle;
            return vehicle != null && !vehicle.HasLaunched ? vehicle.GetOutsideAir () : OutsideAir.NoAtmosphere;
        }

        /// <summary>
        /// The kittens of each zone (a kitten on EVA, of its suit) use its supplies for dt seconds; a kitten whose zone has run
        /// out of a supply starts to go without it, and stops when it is back.
        /// </summary>
        internal static void Step (Vehicle vehicle, double dt)
        {
            if (!Universe.Rules.LifeSupport)
                return;
            var now = Universe.GetElapsedTime ();
            bool breathes = vehicle.GetOutsideAir () == OutsideAir.Breathable;
            foreach (var zone in vehicle.Parts.EnsureHabitatZones ()) {
                var kittens = zone.Seats.Select (seat => Universe.KittenRoster.Find (seat.AssignedKittenHash))
                    .Append (vehicle is KittenEva ? Universe.KittenRoster.Find (vehicle.Id) : null).Where (kitten => kitten != null && !kitten.Kia).ToArray ();
                if (kittens.Length == 0)
                    continue;
                var moles = zone.Parts.SelectMany (part => PartModules.Own<Mole> (part)).ToArray ();
                var supplies = new [] { SubstancePhase.Air, SubstancePhase.Canister, SubstancePhase.Water, SubstancePhase.Meal };
                for (int i = 0; i < supplies.Length; i++) {
                    var supply = (LifeSupportSupply)i;
                    var stock = moles.Where (mole => mole.SubstancePhase == supplies [i]).ToArray ();
                    bool outside = supply == LifeSupportSupply.Air && breathes;
                    double need = outside ? 0 : kittens.Length * LifeSupportForecast.UsePerKitten [i]
                        * (supplies [i].UnitMass > 0 ? supplies [i].UnitMass : 1) * dt;
                    foreach (var mole in stock)
                        need -= mole.Take (need);
                    bool outOf = !outside && stock.Sum (mole => mole.Mass) <= 0;
                    foreach (var kitten in kittens) {
                        bool without = kitten.Condition.GetTimeWithout (supply, now).Seconds () > 0;
                        if (outOf && !without)
                            kitten.Condition.SetWithoutSince (supply, now);
                        else if (!outOf && without)
                            kitten.Condition.SetWithoutSince (supply, UniverseTime.EndOfTime);
                    }
                }
            }
        }
    }

    public enum CrewStage
    {
        Low,
        Degraded,
        Incapacitated,
        Dead
    }

    public enum CrewHazard
    {
        Air,
        Scrubber,
        Water,
        Food,
        Radiation
    }

    /// <summary>
    /// Something that will happen to a kitten, and when.
    /// </summary>
    public class CrewEvent
    {
        internal CrewEvent (KittenRosterEntryData kitten, CrewStage stage, CrewHazard hazard, UniverseTime remaining)
        {
            Kitten = kitten;
            Stage = stage;
            Hazard = hazard;
            Remaining = remaining;
        }

        public KittenRosterEntryData Kitten { get; }

        public CrewStage Stage { get; }

        public CrewHazard Hazard { get; }

        /// <summary>
        /// Time from now until it happens.
        /// </summary>
        public UniverseTime Remaining { get; }
    }

    /// <summary>
    /// Orders crew events by how soon they happen.
    /// </summary>
    public static class CrewCountdown
    {
        public static Comparison<CrewEvent> Comparison { get; } = (a, b) => {
            int order = a.Remaining.Seconds ().CompareTo (b.Remaining.Seconds ());
            return order != 0 ? order : a.Stage.CompareTo (b.Stage);
        };
    }

    public enum MissionLeg
    {
        Out,
        Stay,
        Back
    }

    /// <summary>
    /// The kittens planned for each leg of a zone's mission.
    /// </summary>
    public static class CrewPlan
    {
        /// <summary>
        /// The kittens of a zone on a leg: all of them, except on the way back of a one-way trip.
        /// </summary>
        public static int GetKittens (HabitatZone zone, MissionLeg leg, int kittens)
        {
            var plan = zone.Lead.Part.Tree.Mission;
            return plan != null && plan.Trip == MissionTrip.OneWay && leg == MissionLeg.Back ? 0 : kittens;
        }
    }
}
