// Stands in for the game's part definitions (which modules each kind of part carries) and for
// its per-frame module solvers and module input events; also the module members of vehicles,
// parts, part trees and EVA kittens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// Fits parts with their modules and finds the modules a part carries itself.
    /// </summary>
    public static class PartModules
    {
        static readonly ConditionalWeakTable<object, Part> owners = new ();

        static T Add<T> (Part part, T module) where T : class
        {
            part.SubtreeModules.Add (module);
            owners.AddOrUpdate (module, part);
            return module;
        }

        static void Contents (Part part, SubstancePhase substance, double volume, double fill = 1) =>
            Add (part, new Mole (part, substance, volume, fill));

        /// <summary>
        /// The modules of a type on the part itself, not on parts below it.
        /// </summary>
        internal static IEnumerable<T> Own<T> (Part part) =>
            part.SubtreeModules.Get<T> ().ToArray ().Where (module => owners.TryGetValue (module, out var owner) && owner == part);

        /// <summary>
        /// Adds the modules of the part's kind.
        /// </summary>
        public static void Equip (Part part)
        {
            Add (part, new InertMass (part));
            switch (part.Template.Id) {
            case "pod":
                for (int i = 0; i < 3; i++)
                    Add (part, new IVASeat (part));
                Add (part, new Habitat (part, 6, 1));
                Contents (part, SubstancePhase.Air, 0.5);
                Contents (part, SubstancePhase.Water, 0.2);
                Contents (part, SubstancePhase.Meal, 0.3);
                Contents (part, SubstancePhase.Canister, 0.2);
                Add (part, new Avionics (part, 20));
                Add (part, new Battery (part, 3.6e6f));
                Add (part, new PowerConsumer (part, 40, true));
                var panel = Add (part, new KeyframeAnimationModule (part, 5, true));
                Add (part, new SolarPanel (part, 200, panel));
                Add (part, new LightModule (part));
                Add (part, new EVADoor (part));
                Add (part, new ThrusterController (part));
                Add (part, new DockingPort (part));
                Add (part, new MagneticScoop (part, SubstancePhase.Hydrogen, 1e-6f));
                Contents (part, SubstancePhase.Hydrogen, 0.01, 0);
                break;
            case "tank":
                Add (part, new Tank (part, 10, 3e5f));
                Contents (part, SubstancePhase.LiquidOxygen, 6);
                Contents (part, SubstancePhase.Kerosene, 4);
                break;
            case "engine":
                var engine = Add (part, new EngineController (part, 0.4f));
                Add (part, new Rocket (part, engine, 200000, 320, 280,
                    new [] { SubstancePhase.LiquidOxygen, SubstancePhase.Kerosene }, new [] { 0.7f, 0.3f }));
                Add (part, new Gimbal (part, engine, 5 * Math.PI / 180, 5 * Math.PI / 180));
                Add (part, new Generator (part, engine, 500));
                part.PrimarySequenceModule = new SequenceModule (0);
                break;
            case "decoupler":
                Add (part, new Decoupler (part));
                part.PrimarySequenceModule = new SequenceModule (1);
                break;
            case "parachute":
                var chute = Add (part, new Parachute (part, 1000));
                Add (part, new ParachuteDeploy (part, chute));
                Add (part, new ParachuteCut (part, chute));
                part.PrimarySequenceModule = new SequenceModule (2);
                break;
            case "kitten":
                Add (part, new Habitat (part, 0, 0.05f));
                Contents (part, SubstancePhase.Air, 0.01, 0);
                Contents (part, SubstancePhase.Meal, 0.02, 0);
                Contents (part, SubstancePhase.Canister, 0.02, 0);
                break;
            }
        }

        /// <summary>
        /// Thrust of the firing engines in the vehicle's body axes, in N.
        /// </summary>
        internal static double3 ThrustBody (Vehicle vehicle)
        {
            var rockets = vehicle.Parts.Modules.Get<Rocket> ().ToArray ();
            float pressure = vehicle.PhysicsEnvironment.AtmosphericPressure;
            var thrust = double3.Zero;
            foreach (var rocket in rockets) {
                float throttle = rocket.Throttle;
                if (throttle > 0)
                    thrust += double3.Unpack (RocketControllerData.ComputeFromRockets (new [] { rocket }, pressure, throttle).ThrustMax);
            }
            return thrust;
        }

        /// <summary>
        /// Runs the modules of a vehicle over dt seconds of game time.
        /// </summary>
        internal static void Step (Vehicle vehicle, double dt)
        {
            var tree = vehicle.Parts;
            vehicle.ThrustBody = ThrustBody (vehicle);
            vehicle.FlightComputer.Step (dt);
            tree.Mission?.Track (vehicle);
            foreach (var parachute in tree.Modules.Get<Parachute> ())
                parachute.Step ();
            if (!(dt > 0))
                return;
            foreach (var rocket in tree.Modules.Get<Rocket> ())
                rocket.Burn (dt);
            foreach (var tank in tree.Modules.Get<Tank> ())
                tank.UpdateTransfers (dt);
            foreach (var scoop in tree.Modules.Get<MagneticScoop> ())
                scoop.Step (dt);
            ElectricalCircuits.Step (tree, dt);
            foreach (var avionics in tree.Modules.Get<Avionics> ())
                avionics.Step (dt);
            // The kittens aboard, in their seats' parts or on EVA, take the dose rate there and
            // travel at the vehicle's speed (none over the ground while landed).
            var now = Universe.GetElapsedTime ();
            double speed = vehicle.landedCcf.HasValue ? vehicle.GetSurfaceSpeed () : vehicle.GetVelocityCci ().Length ();
            var aboard = tree.Modules.Get<IVASeat> ().ToArray ().Select (seat => (Entry: Universe.KittenRoster.Find (seat.AssignedKittenHash), seat.Part));
            if (vehicle is KittenEva)
                aboard = aboard.Append ((Universe.KittenRoster.Find (vehicle.Id), tree.Root));
            foreach (var (entry, part) in aboard.Where (x => x.Entry != null && !x.Entry.Kia)) {
                entry.SetDoseRate (Universe.Rules.Radiation ? RadiationShield.DoseRateIn (part) : 0, now);
                entry.TravelledMeters = new DistanceValue (entry.TravelledMeters.InMeters () + speed * dt);
                entry.FastestSpeed = new DistanceValue (Math.Max (entry.FastestSpeed.InMeters (), speed));
            }
            LifeSupport.Step (vehicle, dt);
        }
    }

    public static partial class Universe
    {
        /// <summary>
        /// Starts a frame's gizmos afresh and applies the queued module events: refills and
        /// emptying, undocking, supply transfers, boarding and carrying.
        /// </summary>
        static partial void ApplyModuleInputs ()
        {
            // A new frame: the gizmos of the last one have been drawn.
            Program.GizmosRenderer.Clear ();
            foreach (var e in InputEvents.VehicleResourcesChangeBuffer.Drain ()) {
                if (e.Refill)
                    e.Vehicle?.Parts.Moles.Refill ();
                if (e.Empty)
                    e.Vehicle?.Parts.Moles.Empty ();
            }
            foreach (var e in InputEvents.VehicleDockingInputBuffer.Drain ())
                if (e.Undock)
                    e.DockingPort?.Undock (e.Vehicle);
            foreach (var e in InputEvents.HabitatTransferBuffer.Drain ())
                if (e.From?.Zone != null && e.From.Zone == e.To?.Zone && Vehicle.FindSupplyCarrier (e.From.Zone, GetElapsedTime ()) == Vehicle.SupplyCarrier.Ok)
                    Habitat.MoveSupplies (e.From, e.To, e.Meals, e.Canisters);
            foreach (var e in InputEvents.KittenBoardBuffer.Drain ())
                EVADoor.Board (e.Kitten, e.Host, e.Door);
            foreach (var e in InputEvents.KittenCarryBuffer.Drain ())
                if (e.Kitten != null && e.Host != null && e.Habitat != null)
                    EvaCarry.Apply (e.Kitten, e.Host, e.Habitat, e.Direction, e.Load);
        }

        static partial void SolveModules (Vehicle vehicle, double dt) => PartModules.Step (vehicle, dt);
    }

    public partial class Part
    {
        /// <summary>
        /// The sequence the part fires in; null for parts that do not fire.
        /// </summary>
        public SequenceModule PrimarySequenceModule { get; internal set; }
    }

    public partial class PartTree
    {
        SequenceList sequenceList;
        ModuleStateTable states;
        MoleTable moles;
        FuelLinkList fuelLinks;
        EVADoorList evaDoors;
        ElectricalCircuits electricalCircuits;
        SequencePerformances performanceSequences;
        HabitatZone [] habitatZones;
        object [] habitatZonesKey;

        public SequenceList SequenceList => sequenceList ??= new SequenceList (this);

        public ModuleStateTable States => states ??= new ModuleStateTable (this);

        public MoleTable Moles => moles ??= new MoleTable (this);

        public FuelLinkList FuelLinks => fuelLinks ??= new FuelLinkList (this);

        public EVADoorList EVADoors => evaDoors ??= new EVADoorList (this);

        public ElectricalCircuits ElectricalCircuits => electricalCircuits ??= new ElectricalCircuits ();

        public SequencePerformances PerformanceSequences => performanceSequences ??= new SequencePerformances (this);

        /// <summary>
        /// The vehicle's mission; null when it has none.
        /// </summary>
        public MissionPlan Mission { get; set; }

        /// <summary>
        /// The habitat zones as the parts and hatches are now: the same zones until the parts, how
        /// they are joined, or the docking ports and their hatches change.
        /// </summary>
        public ReadOnlySpan<HabitatZone> EnsureHabitatZones ()
        {
            var key = Parts.ToArray ().SelectMany (part => PartModules.Own<DockingPort> (part)
                .SelectMany (port => new object [] { port.Partner, port.IsHatchOpen }).Prepend (part.TreeParent).Prepend (part)).ToArray ();
            if (habitatZonesKey == null || !key.SequenceEqual (habitatZonesKey))
                (habitatZones, habitatZonesKey) = (HabitatZone.Build (this), key);
            return habitatZones;
        }

        /// <summary>
        /// Loads the tanks with what is assigned to them: full.
        /// </summary>
        public void ApplyTankAssignments () => Moles.Refill ();

        /// <summary>
        /// Mass and centre of mass of the contents of the containers.
        /// </summary>
        public MassPropsResult ComputePropellantMassPropertiesAsmb ()
        {
            double mass = 0;
            var moment = double3.Zero;
            foreach (var mole in Moles.Modules) {
                mass += mole.Mass;
                moment += mole.Part.PositionVehicleAsmb * mole.Mass;
            }
            return new MassPropsResult (new MassProps ((float)mass, float3.Pack (mass > 0 ? moment / mass : double3.Zero), default));
        }
    }

    public partial class Vehicle
    {
        FlightComputer flightComputer;
        FlightPlan flightPlan;

        public FlightComputer FlightComputer => flightComputer ??= new FlightComputer (this);

        public FlightPlan FlightPlan => flightPlan ??= new FlightPlan (this);

        /// <summary>
        /// The burns of the flight computer.
        /// </summary>
        public BurnPlan BurnPlan => FlightComputer.BurnPlan;

        public Kfs.KfsVehicleHost KfsHost => Kfs.KfsVehicleHost.For (this);

        /// <summary>
        /// Mass of the contents of the vehicle's containers, in kg.
        /// </summary>
        public float PropellantMass => (float)Parts.Moles.Modules.ToArray ().Sum (mole => mole.Mass);

        /// <summary>
        /// The seats of the vehicle.
        /// </summary>
        public IVASeat [] Crew => Parts.Modules.Get<IVASeat> ().ToArray ();

        /// <summary>
        /// The air outside: none above the atmosphere, else by its oxygen's partial pressure.
        /// </summary>
        public OutsideAir GetOutsideAir ()
        {
            var atmosphere = Parent.GetPhysicalAtmosphere ();
            double altitude = GetBarometricAltitude ();
            if (atmosphere == null || altitude >= atmosphere.Height)
                return OutsideAir.NoAtmosphere;
            if (atmosphere.OxygenVolumeFraction < 0.05)
                return OutsideAir.NoOxygen;
            return atmosphere.ComputePressureAtAltitude (altitude) * atmosphere.OxygenVolumeFraction >= 16000
                ? OutsideAir.Breathable : OutsideAir.TooThin;
        }

        /// <summary>
        /// Whether a kitten may leave a seat on EVA.
        /// </summary>
        public EvaCheck CheckEva (KittenRosterEntryData kitten, IVASeat seat)
        {
            var now = Universe.GetElapsedTime ();
            if (Universe.Rules.LifeSupport && kitten.Condition.IsIncapacitated (now))
                return EvaCheck.Incapacitated;
            if (kitten.GetTimeUntilFitToFly (now) > 0)
                return EvaCheck.NotFitToFly;
            var zone = HabitatZone.Of (Parts, seat);
            double air = zone?.Parts.SelectMany (part => PartModules.Own<Mole> (part))
                .Where (mole => mole.SubstancePhase == SubstancePhase.Air).Sum (mole => mole.Mass) ?? 0;
            if (Universe.Rules.LifeSupport && air < EVADoor.SuitAir)
                return EvaCheck.NoSupplies;
            return EvaCheck.Ok;
        }

        /// <summary>
        /// Puts a kitten in a seat (zero empties it); the kitten is then on the vehicle's mission.
        /// </summary>
        public static void SetSeatCrew (IVASeat seat, KeyHash kitten, string vehicleId, bool hasLaunched)
        {
            var previous = Universe.KittenRoster.Find (seat.AssignedKittenHash);
            if (previous != null)
                previous.AssignedToVehicle = false;
            seat.AssignedKittenHash = kitten;
            var entry = kitten == KeyHash.Zero ? null : Universe.KittenRoster.Find (kitten);
            if (entry == null)
                return;
            entry.AssignedToVehicle = true;
            if (hasLaunched && !entry.CurrentMissionStartTime.IsValid ())
                entry.CurrentMissionStartTime = Universe.GetElapsedTime ();
        }

        public static ZoneMatch CompareZones (PartTree parts, IVASeat a, IVASeat b)
        {
            var first = HabitatZone.Of (parts, a);
            var second = HabitatZone.Of (parts, b);
            if (first == null || second == null)
                return ZoneMatch.None;
            return first.Number == second.Number ? ZoneMatch.Same : ZoneMatch.Disjoint;
        }

        /// <summary>
        /// Moves a kitten aboard to an empty seat.
        /// </summary>
        public static CrewMoveResult MoveCrew (PartTree parts, KeyHash kitten, IVASeat to)
        {
            var from = parts.Modules.Get<IVASeat> ().ToArray ().FirstOrDefault (seat => kitten != KeyHash.Zero && seat.AssignedKittenHash == kitten);
            if (from == null)
                return CrewMoveResult.NotAboard;
            if (to.AssignedKittenHash != KeyHash.Zero && to != from)
                return CrewMoveResult.SeatTaken;
            from.AssignedKittenHash = KeyHash.Zero;
            to.AssignedKittenHash = kitten;
            return CrewMoveResult.Domino;
        }

        /// <summary>
        /// Whether anyone in a zone can move supplies: someone seated there who is not
        /// incapacitated.
        /// </summary>
        public static SupplyCarrier FindSupplyCarrier (HabitatZone zone, UniverseTime now)
        {
            var kittens = zone.Seats.Select (seat => Universe.KittenRoster.Find (seat.AssignedKittenHash)).Where (k => k != null && !k.Kia).ToArray ();
            if (kittens.Length == 0)
                return SupplyCarrier.Unavailable;
            return kittens.All (k => k.Condition.IsIncapacitated (now)) ? SupplyCarrier.Incapacitated : SupplyCarrier.Ok;
        }

        /// <summary>
        /// Adds what will happen to each seated kitten: a supply of its zone getting low, then
        /// the kitten degraded, incapacitated and dead without it; radiation sickness and a
        /// lethal dose.
        /// </summary>
        public void AddCrewEvents (List<CrewEvent> events)
        {
            var now = Universe.GetElapsedTime ();
            var forecasts = new List<LifeSupportForecast> ();
            LifeSupport.ComputeZoneForecasts (Parts, Parts.Moles.States, null, false, GetOutsideAir (), forecasts);
            foreach (var zone in Parts.EnsureHabitatZones ()) {
                var forecast = forecasts.FirstOrDefault (f => f.Zone == zone.Number);
                foreach (var seat in zone.Seats) {
                    var kitten = Universe.KittenRoster.Find (seat.AssignedKittenHash);
                    if (kitten == null || kitten.Kia)
                        continue;
                    foreach (LifeSupportSupply supply in Enum.GetValues (typeof (LifeSupportSupply)))
                        AddSupplyEvents (events, kitten, supply, forecast.Remaining (supply), now);
                    if (Universe.Rules.Radiation) {
                        if (!kitten.RadiationSicknessAt.IsEndOfTime ())
                            events.Add (new CrewEvent (kitten, CrewStage.Degraded, CrewHazard.Radiation, Later (kitten.RadiationSicknessAt - now)));
                        if (!kitten.LethalDoseAt.IsEndOfTime ())
                            events.Add (new CrewEvent (kitten, CrewStage.Dead, CrewHazard.Radiation, Later (kitten.LethalDoseAt - now)));
                    }
                }
            }
        }

        /// <summary>
        /// How long a kitten goes without a supply before reaching a rung, read from a kitten's
        /// condition that has been without it since time zero.
        /// </summary>
        static double RungSeconds (LifeSupportSupply supply, KittenCondition rung)
        {
            var probe = new KittenConditionState ();
            probe.SetWithoutSince (supply, UniverseTime.Zero);
            var time = UniverseTime.Zero;
            while (probe.GetRung (supply, time) < rung) {
                var step = probe.GetTimeToNextRung (supply, time, out _);
                if (step.IsEndOfTime () || !(step > UniverseTime.Zero))
                    return double.PositiveInfinity;
                time += step;
            }
            return time.Seconds ();
        }

        static UniverseTime Later (UniverseTime time) => time < UniverseTime.Zero ? UniverseTime.Zero : time;

        static void AddSupplyEvents (List<CrewEvent> events, KittenRosterEntryData kitten, LifeSupportSupply supply, UniverseTime remaining, UniverseTime now)
        {
            if (remaining.IsEndOfTime () || !Universe.Rules.LifeSupport)
                return;
            var hazard = (CrewHazard)(int)supply;
            var low = remaining - new UniverseTime (LifeSupportForecast.LowSeconds);
            if (low > UniverseTime.Zero)
                events.Add (new CrewEvent (kitten, CrewStage.Low, hazard, low));
            // After the supply runs out, each further rung comes when the kitten has gone without
            // it for that rung's time.
            var without = kitten.Condition.GetTimeWithout (supply, now);
            var rungs = new [] { (KittenCondition.Degraded, CrewStage.Degraded), (KittenCondition.Incapacitated, CrewStage.Incapacitated), (KittenCondition.Dead, CrewStage.Dead) };
            foreach (var (rung, stage) in rungs) {
                double seconds = RungSeconds (supply, rung);
                var at = remaining + new UniverseTime (seconds) - without;
                if (double.IsFinite (seconds) && at >= UniverseTime.Zero)
                    events.Add (new CrewEvent (kitten, stage, hazard, at));
            }
        }
    }

    public partial class KittenEva
    {
        /// <summary>
        /// The nearest vehicle in reach with an EVA door, and whether it has a free seat.
        /// </summary>
        public (BoardTargetStatus Status, Vehicle Host, EVADoor Door) FindBoardTarget ()
        {
            var position = GetPositionEcl ();
            var hosts = (System?.All.OfType<Vehicle> () ?? Enumerable.Empty<Vehicle> ())
                .Where (vehicle => vehicle is not KittenEva && !vehicle.Parts.EVADoors.Modules.IsEmpty
                    && (vehicle.GetPositionEcl () - position).Length () <= EvaCarry.Reach)
                .OrderBy (vehicle => (vehicle.GetPositionEcl () - position).Length ()).ToArray ();
            if (hosts.Length == 0)
                return (BoardTargetStatus.NoHatch, null, null);
            var host = hosts.FirstOrDefault (vehicle => vehicle.Crew.Any (seat => seat.AssignedKittenHash == KeyHash.Zero));
            return host == null ? (BoardTargetStatus.NoFreeSeat, hosts [0], hosts [0].Parts.EVADoors.Modules [0])
                : (BoardTargetStatus.Ok, host, host.Parts.EVADoors.Modules [0]);
        }

        /// <summary>
        /// Whether the kitten can carry supplies to or from a habitat of a vehicle.
        /// </summary>
        public CarryCheck CheckCarry (Vehicle host, Habitat habitat)
        {
            if (!Universe.Rules.LifeSupport)
                return CarryCheck.Disabled;
            var cargo = EvaCarry.FindCargo (Parts);
            if (cargo == null || !(cargo.StorageVolume > 0))
                return CarryCheck.NoSpace;
            var entry = Universe.KittenRoster.Find (Id);
            if (entry == null || entry.GetTimeUntilFitToFly (Universe.GetElapsedTime ()) > 0)
                return CarryCheck.NotFitToFly;
            if (!(habitat.StorageVolume > 0))
                return CarryCheck.NoStorage;
            if (habitat.Part.Tree != host.Parts || (host.GetPositionEcl () - GetPositionEcl ()).Length () > EvaCarry.Reach)
                return CarryCheck.OutOfReach;
            return CarryCheck.Ok;
        }
    }
}
