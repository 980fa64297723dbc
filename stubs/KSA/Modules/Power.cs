// Stands in for the game's electrical system: batteries, solar panels, engine-driven generators,
// power consumers with their switches, the vehicle's circuit and its forecast, and the avionics
// that absorb radiation and reboot after a power loss.
using System;
using System.Linq;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// A battery: stores electric energy.
    /// </summary>
    public class Battery : IStateful<BatteryState>
    {
        /// <summary>
        /// A battery of a capacity in J, full.
        /// </summary>
        public Battery (Part part, float capacity)
        {
            Part = part;
            MaximumCapacity = new UnitValueF (capacity);
            StoredEnergy = capacity;
        }

        internal Part Part { get; }

        /// <summary>
        /// Capacity, in J.
        /// </summary>
        public UnitValueF MaximumCapacity { get; }

        /// <summary>
        /// Energy held now, in J.
        /// </summary>
        internal float StoredEnergy { get; set; }

        BatteryState IStateful<BatteryState>.ComputeState () => new (StoredEnergy);
    }

    /// <summary>
    /// The state of a battery.
    /// </summary>
    public readonly struct BatteryState
    {
        internal BatteryState (float storedEnergy)
        {
            StoredEnergy = storedEnergy;
        }

        /// <summary>
        /// Energy held, in J.
        /// </summary>
        public float StoredEnergy { get; }
    }

    /// <summary>
    /// A generator driven by an engine: supplies power while that engine fires.
    /// </summary>
    public class Generator : IStateful<GeneratorState>
    {
        readonly Part part;
        readonly float power;

        /// <summary>
        /// A generator of an engine, supplying a power in W.
        /// </summary>
        public Generator (Part part, EngineController engine, float power)
        {
            this.part = part;
            this.power = power;
            EngineInstanceId = engine.InstanceId;
        }

        public int EngineInstanceId { get; }

        internal GeneratorState State
        {
            get {
                var engine = part.Tree.Modules.Get<EngineController> ().ToArray ().FirstOrDefault (e => e.InstanceId == EngineInstanceId);
                bool active = engine != null && engine.Rockets.Any (rocket => rocket.Throttle > 0);
                return new GeneratorState (active, active ? power : 0);
            }
        }

        GeneratorState IStateful<GeneratorState>.ComputeState () => State;
    }

    /// <summary>
    /// The state of a generator.
    /// </summary>
    public readonly struct GeneratorState
    {
        internal GeneratorState (bool active, float power)
        {
            Active = active;
            Power = power;
        }

        public bool Active { get; }

        /// <summary>
        /// Power supplied, in W.
        /// </summary>
        public float Power { get; }
    }

    /// <summary>
    /// A solar panel that turns about its part's x axis to face the star: supplies power in
    /// sunlight, by the cosine of the sun's angle of incidence and the inverse square of the
    /// distance to the star, while it is deployed.
    /// </summary>
    public class SolarPanel : IStateful<SolarPanelState>
    {
        /// <summary>
        /// Distance at which the rated power is reached, in m.
        /// </summary>
        const double RatedDistance = 1.496e11;

        readonly Part part;
        readonly float ratedPower;

        /// <summary>
        /// A panel of a rated power in W; with a deploy animation, it works only when deployed.
        /// </summary>
        public SolarPanel (Part part, float ratedPower, KeyframeAnimationModule keyframeAnimationModule)
        {
            this.part = part;
            this.ratedPower = ratedPower;
            KeyframeAnimationModule = keyframeAnimationModule;
        }

        public KeyframeAnimationModule KeyframeAnimationModule { get; }

        internal SolarPanelState State
        {
            get {
                var vehicle = part.Tree.OwningVehicle;
                var star = vehicle == null ? null : Radiation.NearestStar (vehicle.GetPositionEcl ());
                if (star == null)
                    return default;
                bool active = KeyframeAnimationModule == null
                    || KeyframeAnimationModule.Current.DeploymentState == KeyframeAnimationModule.DeploymentState.Deployed;
                var position = vehicle.GetPositionEcl ();
                var toStar = star.GetPositionEcl () - position;
                var axis = double3.UnitX.Transform (part.Asmb2VehicleAsmb).Transform (vehicle.GetBodyFixed2Ecl ());
                double angle = Math.Asin (Math.Clamp (Math.Abs (double3.Dot (axis.NormalizeOrZero (), toStar.NormalizeOrZero ())), 0, 1));
                bool occluded = Radiation.IsOccluded (position, star.GetPositionEcl (), vehicle.Parent);
                double flux = RatedDistance * RatedDistance / toStar.LengthSquared ();
                float power = active && !occluded ? (float)(ratedPower * Math.Max (0, Math.Cos (angle)) * flux) : 0;
                return new SolarPanelState (active, angle, occluded, power);
            }
        }

        SolarPanelState IStateful<SolarPanelState>.ComputeState () => State;
    }

    /// <summary>
    /// The state of a solar panel.
    /// </summary>
    public readonly struct SolarPanelState
    {
        internal SolarPanelState (bool active, double sunAoA, bool isOccluded, float power)
        {
            Active = active;
            SunAoA = sunAoA;
            IsOccluded = isOccluded;
            Power = power;
        }

        public bool Active { get; }

        /// <summary>
        /// Angle between the panel's normal and the direction to the star, in radians.
        /// </summary>
        public double SunAoA { get; }

        public bool IsOccluded { get; }

        /// <summary>
        /// Power supplied, in W.
        /// </summary>
        public float Power { get; }
    }

    /// <summary>
    /// The position of a power switch.
    /// </summary>
    public enum PowerSwitchMode
    {
        Off,
        Auto,
        On
    }

    /// <summary>
    /// What a power consumer is doing.
    /// </summary>
    public enum PowerStatus
    {
        On,
        Off,
        Standby,
        Rebooting,
        Low,
        Out,
        Failed
    }

    /// <summary>
    /// Equipment that draws power: on unless switched off, failed, rebooting, on standby in a
    /// storm, or out of power.
    /// </summary>
    public class PowerConsumer : IStateful<PowerConsumerState>
    {
        /// <summary>
        /// Charge fraction under which the power is low.
        /// </summary>
        const float LowFraction = 0.1f;

        readonly Part part;
        readonly float power;

        /// <summary>
        /// A consumer drawing a power in W, with or without a switch.
        /// </summary>
        public PowerConsumer (Part part, float power, bool hasSwitch)
        {
            this.part = part;
            this.power = power;
            PowerSwitch = hasSwitch;
        }

        /// <summary>
        /// Whether the consumer has a switch.
        /// </summary>
        public bool PowerSwitch { get; }

        public PowerSwitchMode Mode { get; internal set; } = PowerSwitchMode.Auto;

        public void SetMode (PowerSwitchMode mode)
        {
            if (PowerSwitch)
                Mode = mode;
        }

        public bool StandbyInStorms { get; internal set; }

        public void SetStandbyInStorms (bool standby)
        {
            if (PowerSwitch)
                StandbyInStorms = standby;
        }

        public PowerStatus ComputeStatus (PartTree tree)
        {
            if (Mode == PowerSwitchMode.Off)
                return PowerStatus.Off;
            var avionics = part.SubtreeModules.Get<Avionics> ().ToArray ().Where (a => a.Part == part).ToArray ();
            if (avionics.Any (a => a.ComputeHealth () == AvionicsHealth.Failed))
                return PowerStatus.Failed;
            if (avionics.Any (a => a.IsRebooting (Universe.GetElapsedSeconds ())))
                return PowerStatus.Rebooting;
            var vehicle = tree.OwningVehicle;
            if (StandbyInStorms && vehicle != null
                && SpaceWeatherAlerts.GetSLevel (SpaceWeatherAlerts.ComputeStormFlux (vehicle.GetPositionEcl (), Universe.GetElapsedSeconds ())) > 0)
                return PowerStatus.Standby;
            float stored = ElectricalCircuits.StoredEnergy (tree);
            if (!(stored > 0) && ElectricalCircuits.Supply (tree) < power)
                return PowerStatus.Out;
            if (stored < LowFraction * ElectricalCircuits.Capacity (tree))
                return PowerStatus.Low;
            return PowerStatus.On;
        }

        internal PowerConsumerState State
        {
            get {
                var status = ComputeStatus (part.Tree);
                bool active = status == PowerStatus.On || status == PowerStatus.Low;
                return new PowerConsumerState (active, active ? power : 0);
            }
        }

        PowerConsumerState IStateful<PowerConsumerState>.ComputeState () => State;
    }

    /// <summary>
    /// The state of a power consumer.
    /// </summary>
    public readonly struct PowerConsumerState
    {
        internal PowerConsumerState (bool active, float power)
        {
            Active = active;
            Power = power;
        }

        public bool Active { get; }

        /// <summary>
        /// Power drawn, in W.
        /// </summary>
        public float Power { get; }
    }

    /// <summary>
    /// The electrical circuit of a part tree: all of its batteries, suppliers and consumers.
    /// </summary>
    public class ElectricalCircuits
    {
        Battery [] batteries = Array.Empty<Battery> ();
        int builtFor = -1;

        /// <summary>
        /// Gathers the batteries of the tree when its parts have changed.
        /// </summary>
        public void EnsureBuilt (PartTree tree)
        {
            if (builtFor == tree.Count)
                return;
            batteries = tree.Modules.Get<Battery> ().ToArray ();
            builtFor = tree.Count;
        }

        static Battery [] Batteries (PartTree tree)
        {
            tree.ElectricalCircuits.EnsureBuilt (tree);
            return tree.ElectricalCircuits.batteries;
        }

        internal static float StoredEnergy (PartTree tree) => Batteries (tree).Sum (battery => battery.StoredEnergy);

        internal static float Capacity (PartTree tree) => Batteries (tree).Sum (battery => battery.MaximumCapacity.Value ());

        /// <summary>
        /// Power supplied by solar panels and generators, in W.
        /// </summary>
        internal static float Supply (PartTree tree) =>
            tree.Modules.Get<SolarPanel> ().ToArray ().Sum (panel => panel.State.Power)
            + tree.Modules.Get<Generator> ().ToArray ().Sum (generator => generator.State.Power);

        /// <summary>
        /// Power drawn by consumers, in W.
        /// </summary>
        internal static float Draw (PartTree tree) => tree.Modules.Get<PowerConsumer> ().ToArray ().Sum (consumer => consumer.State.Power);

        internal static bool HasPower (PartTree tree) => StoredEnergy (tree) > 0 || Supply (tree) > 0;

        /// <summary>
        /// Charges or drains the batteries, in turn, by the net power for dt seconds.
        /// </summary>
        internal static void Step (PartTree tree, double dt)
        {
            double energy = (Supply (tree) - Draw (tree)) * dt;
            foreach (var battery in Batteries (tree)) {
                float before = battery.StoredEnergy;
                battery.StoredEnergy = (float)Math.Clamp (before + energy, 0, battery.MaximumCapacity.Value ());
                energy -= battery.StoredEnergy - before;
            }
        }
    }

    /// <summary>
    /// Whether batteries drain.
    /// </summary>
    public enum PowerDrain
    {
        NoBatteries,
        Draining,
        SupplyPositive
    }

    /// <summary>
    /// The energy budget of the circuit a part is on.
    /// </summary>
    public class PowerForecast
    {
        public static PowerForecast Compute (PartTree tree, Part part)
        {
            float stored = ElectricalCircuits.StoredEnergy (tree);
            float draw = ElectricalCircuits.Draw (tree);
            float supply = ElectricalCircuits.Supply (tree);
            var drain = tree.Modules.Get<Battery> ().IsEmpty ? PowerDrain.NoBatteries
                : supply >= draw ? PowerDrain.SupplyPositive : PowerDrain.Draining;
            return new PowerForecast {
                Drain = drain,
                Charge = new UnitValueF (stored),
                Draw = new UnitValueF (draw),
                Supply = new UnitValueF (supply),
                Remaining = drain == PowerDrain.Draining ? new UniverseTime (stored / (draw - supply)) : UniverseTime.EndOfTime
            };
        }

        public PowerDrain Drain { get; private init; }

        /// <summary>
        /// Energy stored, in J.
        /// </summary>
        public UnitValueF Charge { get; private init; }

        /// <summary>
        /// Power drawn, in W.
        /// </summary>
        public UnitValueF Draw { get; private init; }

        /// <summary>
        /// Power supplied, in W.
        /// </summary>
        public UnitValueF Supply { get; private init; }

        /// <summary>
        /// Time until the batteries are empty.
        /// </summary>
        public UniverseTime Remaining { get; private init; }
    }

    /// <summary>
    /// Health of avionics by the dose absorbed.
    /// </summary>
    public enum AvionicsHealth
    {
        Ok,
        Worn,
        Failed
    }

    /// <summary>
    /// Avionics: absorb radiation until they fail, and reboot when power comes back.
    /// </summary>
    public class Avionics
    {
        const double RebootSeconds = 30;

        bool hadPower = true;
        double rebootUntil = double.NegativeInfinity;

        /// <summary>
        /// Avionics that fail at a dose in Gy.
        /// </summary>
        public Avionics (Part part, double toleranceGy)
        {
            Part = part;
            ToleranceGy = toleranceGy;
        }

        internal Part Part { get; }

        /// <summary>
        /// Dose absorbed, in Gy.
        /// </summary>
        public double DoseGy { get; internal set; }

        public double ToleranceGy { get; }

        /// <summary>
        /// Dose rate in the part now, in Gy/s.
        /// </summary>
        public double DoseRate => Part.Tree.OwningVehicle == null ? 0 : RadiationShield.DoseRateIn (Part);

        public AvionicsHealth ComputeHealth () =>
            DoseGy >= ToleranceGy ? AvionicsHealth.Failed : DoseGy >= ToleranceGy / 2 ? AvionicsHealth.Worn : AvionicsHealth.Ok;

        /// <summary>
        /// Seconds until the tolerance is reached at the present dose rate.
        /// </summary>
        public double ComputeSecondsLeft ()
        {
            double rate = DoseRate;
            return rate > 0 ? Math.Max (0, (ToleranceGy - DoseGy) / rate) : double.PositiveInfinity;
        }

        public bool IsRebooting (double seconds) => seconds < rebootUntil;

        /// <summary>
        /// Absorbs dose for dt seconds and starts a reboot when power returns.
        /// </summary>
        internal void Step (double dt)
        {
            DoseGy += DoseRate * dt;
            bool hasPower = ElectricalCircuits.HasPower (Part.Tree);
            if (hasPower && !hadPower)
                rebootUntil = Universe.GetElapsedSeconds () + RebootSeconds;
            hadPower = hasPower;
        }
    }
}
