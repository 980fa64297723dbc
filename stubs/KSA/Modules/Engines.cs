// Stands in for the game's engines: engine controllers and their rockets (liquid and solid), the
// performance of a set of rockets at a pressure and throttle, engine gimbals, RCS thruster
// controllers and the thruster command flags.
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// The controller of an engine: switches its rockets on and off.
    /// </summary>
    public class EngineController : IStateful<EngineControllerState>
    {
        static int lastInstanceId;
        readonly List<Rocket> rockets = new ();

        public EngineController (Part part, float minimumThrottle)
        {
            Part = part;
            MinimumThrottle = minimumThrottle;
            InstanceId = ++lastInstanceId;
        }

        internal Part Part { get; }

        public bool IsActive { get; internal set; }

        /// <summary>
        /// Switches the engine of a vehicle on or off; a request for another vehicle is ignored.
        /// </summary>
        public void SetIsActive (Vehicle vehicle, bool active)
        {
            if (vehicle == Part.Tree.OwningVehicle)
                IsActive = active;
        }

        public float MinimumThrottle { get; }

        public Rocket[] Rockets => rockets.ToArray ();

        internal void Add (Rocket rocket) => rockets.Add (rocket);

        public int InstanceId { get; }

        /// <summary>
        /// Performance of the engine's rockets in a state at a pressure and throttle; nothing
        /// while it is off or without propellant.
        /// </summary>
        public RocketControllerData ComputeActivePerformance (in EngineControllerState state, float3 centerOfMass, float pressure, float throttle)
        {
            if (!state.IsActive || !state.IsPropellantAvailable)
                return default;
            return RocketControllerData.ComputeFromRockets (Rockets, pressure, throttle);
        }

        /// <summary>
        /// Whether every rocket finds each of its reactants in a part it can draw from.
        /// </summary>
        internal bool IsPropellantAvailable => rockets.Count > 0 && rockets.All (rocket => rocket.HasPropellant);

        EngineControllerState IStateful<EngineControllerState>.ComputeState () => new (IsActive, IsPropellantAvailable);
    }

    /// <summary>
    /// The state of an engine controller.
    /// </summary>
    public readonly struct EngineControllerState
    {
        internal EngineControllerState (bool isActive, bool isPropellantAvailable)
        {
            IsActive = isActive;
            IsPropellantAvailable = isPropellantAvailable;
        }

        public bool IsActive { get; }

        public bool IsPropellantAvailable { get; }
    }

    /// <summary>
    /// The reaction of a combustion core: the substances it burns.
    /// </summary>
    public class Reaction
    {
        internal Reaction (SubstancePhase[] reactantPhases)
        {
            ReactantPhases = reactantPhases;
        }

        public IEnumerable<SubstancePhase> ReactantPhases { get; }
    }

    /// <summary>
    /// A combustion core of a rocket.
    /// </summary>
    public class RocketCore
    {
        internal RocketCore (Reaction reaction)
        {
            Reaction = reaction;
        }

        public Reaction Reaction { get; }
    }

    /// <summary>
    /// A rocket of an engine: thrust and specific impulse that fall from vacuum to sea level,
    /// burning its reactants in fixed mass fractions.
    /// </summary>
    public class Rocket : IStateful<RocketState>
    {
        internal const double G0 = 9.80665;
        internal const double SeaLevelPressure = 101325;

        readonly SubstancePhase[] reactants;
        readonly float[] fractions;

        /// <summary>
        /// A rocket of an engine with its vacuum thrust (N), vacuum and sea-level specific impulse
        /// (s), and the substances it burns with their mass fractions.
        /// </summary>
        public Rocket (Part part, EngineController controller, float vacuumThrust, float vacuumIsp, float seaLevelIsp,
            SubstancePhase[] reactants, float[] fractions)
        {
            Part = part;
            Controller = controller;
            VacuumThrust = vacuumThrust;
            VacuumIsp = vacuumIsp;
            SeaLevelIsp = seaLevelIsp;
            this.reactants = reactants;
            this.fractions = fractions;
            Cores = new [] { new RocketCore (new Reaction (reactants)) };
            controller.Add (this);
        }

        internal Part Part { get; }

        public EngineController Controller { get; }

        public IEnumerable<RocketCore> Cores { get; }

        internal float VacuumThrust { get; }

        /// <summary>
        /// The substances burned, with their fractions of the mass flow.
        /// </summary>
        internal IEnumerable<(SubstancePhase, float)> Reactants => reactants.Zip (fractions);

        internal float VacuumIsp { get; }

        internal float SeaLevelIsp { get; }

        internal float IspAt (float pressure) =>
            Math.Max (0, VacuumIsp - (VacuumIsp - SeaLevelIsp) * pressure / (float)SeaLevelPressure);

        internal float ThrustAt (float pressure) => VacuumThrust * IspAt (pressure) / VacuumIsp;

        /// <summary>
        /// Mass flow at full throttle, in kg/s.
        /// </summary>
        internal float MassFlowMax => (float)(VacuumThrust / (VacuumIsp * G0));

        /// <summary>
        /// Thrust direction in the vehicle assembly frame: along the x axis of its part.
        /// </summary>
        internal float3 DirectionAsmb => float3.Pack (double3.UnitX.Transform (Part.Asmb2VehicleAsmb));

        /// <summary>
        /// Parts whose moles this rocket may burn: those the fuel links lead from, with tanks
        /// that allow propellant use.
        /// </summary>
        IEnumerable<Mole> Sources
        {
            get {
                var tree = Part.Tree;
                var parts = tree.FuelLinks.Sources (Part);
                var disabled = tree.Modules.Get<Tank> ().ToArray ().Where (tank => !tank.PropellantUseEnabled).Select (tank => tank.Part).ToHashSet ();
                return tree.Modules.Get<Mole> ().ToArray ().Where (mole => parts.Contains (mole.Part) && !disabled.Contains (mole.Part));
            }
        }

        internal virtual bool HasPropellant
        {
            get {
                var moles = Sources.ToArray ();
                return reactants.All (phase => moles.Any (mole => mole.SubstancePhase == phase && mole.Mass > 0));
            }
        }

        /// <summary>
        /// The throttle now: the vehicle's throttle, no lower than the engine's minimum, while the
        /// engine is on, the vehicle's engines are enabled and propellant is available.
        /// </summary>
        internal virtual float Throttle
        {
            get {
                var vehicle = Part.Tree.OwningVehicle;
                if (vehicle == null || !Controller.IsActive || !HasPropellant)
                    return 0;
                var inputs = vehicle._manualControlInputs;
                if (!inputs.EngineOn || !(vehicle.GetManualThrottle () > 0))
                    return 0;
                return Math.Clamp (vehicle.GetManualThrottle (), Controller.MinimumThrottle, 1);
            }
        }

        /// <summary>
        /// Burns propellant for dt seconds at the present throttle.
        /// </summary>
        internal void Burn (double dt)
        {
            double flow = MassFlowMax * Throttle * dt;
            if (!(flow > 0))
                return;
            var moles = Sources.ToArray ();
            for (int i = 0; i < reactants.Length; i++) {
                double need = flow * fractions [i];
                foreach (var mole in moles.Where (mole => mole.SubstancePhase == reactants [i]))
                    need -= mole.Take (need);
            }
        }

        RocketState IStateful<RocketState>.ComputeState () => new (Throttle);
    }

    /// <summary>
    /// The state of a rocket.
    /// </summary>
    public readonly struct RocketState
    {
        internal RocketState (float throttle)
        {
            Throttle = throttle;
        }

        public float Throttle { get; }
    }

    /// <summary>
    /// The grain of a solid rocket motor.
    /// </summary>
    public class SolidMotor
    {
        readonly Part part;

        internal SolidMotor (Part part)
        {
            this.part = part;
        }

        /// <summary>
        /// Mass of solid propellant left in the motor's part, from the given mole states.
        /// </summary>
        public float ComputeGrainMass (ReadOnlySpan<MoleState> states) =>
            (float)MoleTable.MassIn (states, part, SubstancePhase.SolidPropellant);
    }

    /// <summary>
    /// A solid rocket: burns its own grain at full thrust from ignition until the grain is gone.
    /// </summary>
    public class SolidRocket : Rocket
    {
        public SolidRocket (Part part, EngineController controller, float vacuumThrust, float vacuumIsp, float seaLevelIsp)
            : base (part, controller, vacuumThrust, vacuumIsp, seaLevelIsp, new [] { SubstancePhase.SolidPropellant }, new [] { 1f })
        {
            Motor = new SolidMotor (part);
        }

        public SolidMotor Motor { get; }

        Mole Grain => Part.SubtreeModules.Get<Mole> ().ToArray ()
            .FirstOrDefault (mole => mole.Part == Part && mole.SubstancePhase == SubstancePhase.SolidPropellant);

        internal override bool HasPropellant => Grain?.Mass > 0;

        internal override float Throttle => Controller.IsActive && HasPropellant && Part.Tree.OwningVehicle != null ? 1 : 0;
    }

    /// <summary>
    /// The combined performance of a set of rockets.
    /// </summary>
    public struct RocketControllerData
    {
        /// <summary>
        /// Thrust in the vehicle assembly frame, in N.
        /// </summary>
        public float3 ThrustMax { get; private set; }

        /// <summary>
        /// Mass flow, in kg/s.
        /// </summary>
        public float MassFlowRateMax { get; private set; }

        /// <summary>
        /// Thrust and mass flow of rockets at an ambient pressure (Pa) and throttle.
        /// </summary>
        public static RocketControllerData ComputeFromRockets (ReadOnlySpan<Rocket> rockets, float pressure, float throttle)
        {
            var data = new RocketControllerData ();
            foreach (var rocket in rockets) {
                float thrust = rocket.ThrustAt (pressure) * throttle;
                var direction = rocket.DirectionAsmb;
                data.ThrustMax = new float3 (data.ThrustMax.X + direction.X * thrust,
                    data.ThrustMax.Y + direction.Y * thrust, data.ThrustMax.Z + direction.Z * thrust);
                data.MassFlowRateMax += rocket.MassFlowMax * throttle;
            }
            return data;
        }
    }

    /// <summary>
    /// One axis of a gimbal.
    /// </summary>
    public class GimbalAxis
    {
        internal GimbalAxis (double maxAngle)
        {
            MaxAngle = maxAngle;
        }

        /// <summary>
        /// Largest deflection, in radians.
        /// </summary>
        public double MaxAngle { get; }
    }

    /// <summary>
    /// A nozzle steered by a gimbal.
    /// </summary>
    public class GimbalNozzle
    {
        internal GimbalNozzle (Rocket rocket)
        {
            Rocket = rocket;
        }

        public Rocket Rocket { get; }
    }

    /// <summary>
    /// The nozzles of a gimbal controller.
    /// </summary>
    public class GimbalData
    {
        readonly EngineController engine;

        internal GimbalData (EngineController engine)
        {
            this.engine = engine;
        }

        public IEnumerable<GimbalNozzle> Nozzles => engine.Rockets.Select (rocket => new GimbalNozzle (rocket));
    }

    /// <summary>
    /// Steers the nozzles of an engine.
    /// </summary>
    public class GimbalController
    {
        readonly EngineController engine;

        internal GimbalController (EngineController engine)
        {
            this.engine = engine;
            Data = new GimbalData (engine);
        }

        public bool HasActiveEngine () => engine.IsActive;

        public GimbalData Data { get; }
    }

    /// <summary>
    /// An engine gimbal: deflects the nozzles about the y axis for pitch and the z axis for yaw.
    /// </summary>
    public class Gimbal : IStateful<GimbalState>
    {
        public Gimbal (Part part, EngineController engine, double maxAngleY, double maxAngleZ)
        {
            Parent = part;
            AxisY = new GimbalAxis (maxAngleY);
            AxisZ = new GimbalAxis (maxAngleZ);
            Controller = engine == null ? null : new GimbalController (engine);
        }

        public Part Parent { get; }

        public GimbalAxis AxisY { get; }

        public GimbalAxis AxisZ { get; }

        public GimbalController Controller { get; }

        /// <summary>
        /// The present deflection as a rotation from the gimbal to its part's assembly frame.
        /// </summary>
        public doubleQuat Gimbal2Asmb
        {
            get {
                var state = State;
                return doubleQuat.Concatenate (doubleQuat.CreateFromAxisAngle (double3.UnitY, state.AngleY),
                    doubleQuat.CreateFromAxisAngle (double3.UnitZ, state.AngleZ));
            }
        }

        /// <summary>
        /// The deflection follows the vehicle's pitch and yaw commands while the engine is on.
        /// </summary>
        internal GimbalState State
        {
            get {
                var vehicle = Parent.Tree.OwningVehicle;
                if (vehicle == null || Controller == null || !Controller.HasActiveEngine ())
                    return default;
                var flags = vehicle._manualControlInputs.ThrusterCommandFlags;
                return new GimbalState (
                    AxisY.MaxAngle * Axis (flags, ThrusterMapFlags.PITCH_UP, ThrusterMapFlags.PITCH_DOWN),
                    AxisZ.MaxAngle * Axis (flags, ThrusterMapFlags.YAW_RIGHT, ThrusterMapFlags.YAW_LEFT));
            }
        }

        GimbalState IStateful<GimbalState>.ComputeState () => State;

        static int Axis (ThrusterMapFlags flags, ThrusterMapFlags plus, ThrusterMapFlags minus) =>
            ((flags & plus) != 0 ? 1 : 0) - ((flags & minus) != 0 ? 1 : 0);
    }

    /// <summary>
    /// The deflection of a gimbal, in radians.
    /// </summary>
    public readonly struct GimbalState
    {
        internal GimbalState (double angleY, double angleZ)
        {
            AngleY = angleY;
            AngleZ = angleZ;
        }

        public double AngleY { get; }

        public double AngleZ { get; }
    }

    /// <summary>
    /// The controller of a set of RCS thrusters.
    /// </summary>
    public class ThrusterController
    {
        readonly Part part;

        public ThrusterController (Part part)
        {
            this.part = part;
        }

        public bool IsActive { get; internal set; }

        /// <summary>
        /// Switches the thrusters of a vehicle on or off; a request for another vehicle is ignored.
        /// </summary>
        public void SetIsActive (Vehicle vehicle, bool active)
        {
            if (vehicle == part.Tree.OwningVehicle)
                IsActive = active;
        }
    }

    /// <summary>
    /// Thruster commands, one bit each.
    /// </summary>
    [Flags]
    public enum ThrusterMapFlags
    {
        PITCH_UP = 1 << 0,
        PITCH_DOWN = 1 << 1,
        YAW_RIGHT = 1 << 2,
        YAW_LEFT = 1 << 3,
        ROLL_RIGHT = 1 << 4,
        ROLL_LEFT = 1 << 5,
        FORWARD = 1 << 6,
        BACKWARD = 1 << 7,
        RIGHT = 1 << 8,
        LEFT = 1 << 9,
        UP = 1 << 10,
        DOWN = 1 << 11
    }
}
