// Stands in for the game's part mechanisms: decouplers and docking ports with their connections,
// parachutes with their deploy and cut modules, keyframe animations (deployables), lights,
// magnetic scoops, and the highlight tints of parts.
using System;
using System.Linq;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// The tint a part is highlighted with.
    /// </summary>
    public enum HighlightTint : byte
    {
        None,
        Green,
        Yellow,
        Red,
        Purple
    }

    /// <summary>
    /// A structural connection between two parts.
    /// </summary>
    public class PartConnection
    {
        readonly Part a;
        readonly Part b;

        internal PartConnection (Part a, Part b)
        {
            this.a = a;
            this.b = b;
        }

        /// <summary>
        /// The part at the other end from a part, or null when the part is at neither end.
        /// </summary>
        public Part OtherPart (Part part) => part == a ? b : part == b ? a : null;
    }

    /// <summary>
    /// The connector of a decoupler or docking port, with its present connection if any.
    /// </summary>
    public class PartConnector
    {
        readonly Func<PartConnection> connection;

        internal PartConnector (Func<PartConnection> connection)
        {
            this.connection = connection;
        }

        public PartConnection Connection => connection ();
    }

    /// <summary>
    /// The part a module sits on.
    /// </summary>
    public class ModuleParent
    {
        internal ModuleParent (Part part)
        {
            FullPart = part.FullPart;
        }

        public Part FullPart { get; }
    }

    /// <summary>
    /// A decoupler: holds its part to the neighbouring part until fired, then lets the part and
    /// what hangs below it go as a vehicle of its own.
    /// </summary>
    public class Decoupler
    {
        readonly Part part;

        public Decoupler (Part part)
        {
            this.part = part;
            Connector = new PartConnector (() => Attached == null ? null : new PartConnection (part.FullPart, Attached));
        }

        /// <summary>
        /// The part held: the parent part, or for a root decoupler its first child.
        /// </summary>
        Part Attached => Fired ? null : part.TreeParent ?? part.TreeChildren.FirstOrDefault ();

        /// <summary>
        /// Whether the decoupler has fired.
        /// </summary>
        internal bool Fired { get; set; }

        public bool IsEnabled => !Fired && Attached != null;

        /// <summary>
        /// The part that goes when the decoupler fires: its own part (with what hangs below), or
        /// for a root decoupler the part it holds.
        /// </summary>
        internal Part Released => !IsEnabled ? null : part.TreeParent != null ? part : Attached;

        public PartConnector Connector { get; }

        /// <summary>
        /// Fires the decoupler of a vehicle; a request for another vehicle is ignored.
        /// </summary>
        public void SetIsActive (Vehicle vehicle, bool active)
        {
            if (!active || !IsEnabled || vehicle == null || vehicle != part.Tree.OwningVehicle)
                return;
            var released = Released;
            Fired = true;
            vehicle.Split (released);
        }
    }

    /// <summary>
    /// A docking port: joins two vehicles; a hatch through it connects their habitats when open.
    /// </summary>
    public class DockingPort
    {
        readonly Part part;
        DockingPort dockedTo;

        public DockingPort (Part part)
        {
            this.part = part;
            Parent = new ModuleParent (part);
            Connector = new PartConnector (() => dockedTo == null ? null : new PartConnection (part.FullPart, dockedTo.part.FullPart));
        }

        internal Part Part => part;

        internal DockingPort Partner => dockedTo;

        public bool Docked => dockedTo != null;

        public PartConnector Connector { get; }

        public bool IsHatchOpen { get; private set; }

        public ModuleParent Parent { get; }

        /// <summary>
        /// Opens or closes the hatch through a docked pair of ports.
        /// </summary>
        void SetHatchOpen (bool open)
        {
            if (dockedTo == null)
                return;
            IsHatchOpen = dockedTo.IsHatchOpen = open;
        }

        /// <summary>
        /// Separates a docked pair: the port lower in the part tree goes with its subtree as a
        /// vehicle of its own.
        /// </summary>
        internal void Undock (Vehicle vehicle)
        {
            var other = dockedTo;
            if (other == null || vehicle == null)
                return;
            var lower = other.part.TreeParent == part ? other.part : part;
            dockedTo = other.dockedTo = null;
            IsHatchOpen = other.IsHatchOpen = false;
            vehicle.Split (lower);
        }
    }

    /// <summary>
    /// The stages of a parachute.
    /// </summary>
    public enum ChuteState
    {
        Packed,
        Armed,
        LineStretch,
        Reefed,
        Disreefing,
        Full,
        Cut,
        Ripped,
        SeveredLines
    }

    /// <summary>
    /// The tuning of a parachute.
    /// </summary>
    public class ParachuteTuning
    {
        internal ParachuteTuning (float deployAltitudeM)
        {
            DeployAltitudeM = deployAltitudeM;
        }

        /// <summary>
        /// Altitude under which an armed parachute opens, in m.
        /// </summary>
        public float DeployAltitudeM { get; }
    }

    /// <summary>
    /// A parachute: armed by its deploy module, it opens in the atmosphere once the ground is
    /// nearer than its deploy altitude, reefed first and then full; it rips at too high a dynamic
    /// pressure.
    /// </summary>
    public class Parachute
    {
        const double LineStretchSeconds = 0.5;
        const double ReefedSeconds = 3;
        const double DisreefSeconds = 2;
        const double RipPressure = 50000;

        readonly Part part;
        double stageStart;

        public Parachute (Part part, float deployAltitudeM)
        {
            this.part = part;
            Tuning = new ParachuteTuning (deployAltitudeM);
        }

        public ChuteState State { get; internal set; }

        public ParachuteTuning Tuning { get; }

        /// <summary>
        /// How far the canopy is open, from 0 to 1.
        /// </summary>
        public float Fill
        {
            get {
                double t = Universe.GetElapsedSeconds () - stageStart;
                return State switch {
                    ChuteState.LineStretch => 0.1f,
                    ChuteState.Reefed => 0.3f,
                    ChuteState.Disreefing => (float)(0.3 + 0.7 * Math.Clamp (t / DisreefSeconds, 0, 1)),
                    ChuteState.Full => 1f,
                    _ => 0f
                };
            }
        }

        bool Open => State >= ChuteState.LineStretch && State <= ChuteState.Full;

        void Enter (ChuteState state)
        {
            State = state;
            stageStart = Universe.GetElapsedSeconds ();
        }

        internal void Arm ()
        {
            if (State == ChuteState.Packed)
                Enter (ChuteState.Armed);
        }

        internal bool CanCut => State == ChuteState.Armed || Open;

        internal void Cut ()
        {
            if (CanCut)
                Enter (ChuteState.Cut);
        }

        /// <summary>
        /// Moves through the stages as time passes and the vehicle descends.
        /// </summary>
        internal void Step ()
        {
            var vehicle = part.Tree.OwningVehicle;
            if (vehicle == null)
                return;
            double t = Universe.GetElapsedSeconds () - stageStart;
            switch (State) {
            case ChuteState.Armed:
                var atmosphere = vehicle.Parent?.GetPhysicalAtmosphere ();
                if (atmosphere != null && vehicle.GetBarometricAltitude () < atmosphere.Height
                    && vehicle.GetRadarAltitude () <= Tuning.DeployAltitudeM)
                    Enter (ChuteState.LineStretch);
                break;
            case ChuteState.LineStretch when t >= LineStretchSeconds:
                Enter (ChuteState.Reefed);
                break;
            case ChuteState.Reefed when t >= ReefedSeconds:
                Enter (ChuteState.Disreefing);
                break;
            case ChuteState.Disreefing when t >= DisreefSeconds:
                Enter (ChuteState.Full);
                break;
            }
            if (Open && vehicle.ComputeDynamicPressure () > RipPressure)
                Enter (ChuteState.Ripped);
        }
    }

    /// <summary>
    /// The module that arms a parachute.
    /// </summary>
    public class ParachuteDeploy
    {
        readonly Part part;
        readonly Parachute parachute;

        public ParachuteDeploy (Part part, Parachute parachute)
        {
            this.part = part;
            this.parachute = parachute;
        }

        public void SetIsActive (Vehicle vehicle, bool active)
        {
            if (active && vehicle != null && vehicle == part.Tree.OwningVehicle)
                parachute.Arm ();
        }
    }

    /// <summary>
    /// The module that cuts a parachute loose.
    /// </summary>
    public class ParachuteCut
    {
        readonly Part part;
        readonly Parachute parachute;

        public ParachuteCut (Part part, Parachute parachute)
        {
            this.part = part;
            this.parachute = parachute;
        }

        /// <summary>
        /// Whether the parachute is armed or open, so there is something to cut.
        /// </summary>
        public bool IsEnabled => parachute.CanCut;

        public void SetIsActive (Vehicle vehicle, bool active)
        {
            if (active && vehicle != null && vehicle == part.Tree.OwningVehicle)
                parachute.Cut ();
        }
    }

    /// <summary>
    /// A keyframe animation of a part, such as deploying a panel: plays towards its time goal at
    /// one second of animation per second of game time.
    /// </summary>
    public class KeyframeAnimationModule : IStateful<KeyframeAnimationModule.State>
    {
        public enum DeploymentState
        {
            Deployed,
            Retracted,
            Deploying,
            Retracting,
            Broken
        }

        public readonly struct State
        {
            internal State (DeploymentState deploymentState)
            {
                DeploymentState = deploymentState;
            }

            public DeploymentState DeploymentState { get; }
        }

        /// <summary>
        /// What the animations of one kind of part share.
        /// </summary>
        public class AnimationShared
        {
            internal AnimationShared (float duration)
            {
                Duration = duration;
            }

            /// <summary>
            /// Length of the animation, in s.
            /// </summary>
            public float Duration { get; }
        }

        readonly Part part;
        double startTime;
        float startPosition;
        float timeGoal;

        public KeyframeAnimationModule (Part part, float duration, bool showDeployRetract, bool deployed = false)
        {
            this.part = part;
            Shared = new AnimationShared (duration);
            ShowDeployRetract = showDeployRetract;
            startPosition = timeGoal = deployed ? duration : 0;
        }

        public AnimationShared Shared { get; }

        public bool ShowDeployRetract { get; }

        /// <summary>
        /// The animation time now, moved from where it was when the goal was set.
        /// </summary>
        float Position
        {
            get {
                double moved = Math.Max (0, Universe.GetElapsedSeconds () - startTime);
                return timeGoal >= startPosition
                    ? (float)Math.Min (timeGoal, startPosition + moved)
                    : (float)Math.Max (timeGoal, startPosition - moved);
            }
        }

        /// <summary>
        /// The animation time to play towards, in s.
        /// </summary>
        public float TimeGoal
        {
            set {
                startPosition = Position;
                startTime = Universe.GetElapsedSeconds ();
                timeGoal = Math.Clamp (value, 0, Shared.Duration);
            }
        }

        internal State Current
        {
            get {
                float position = Position;
                if (position < timeGoal)
                    return new State (DeploymentState.Deploying);
                if (position > timeGoal)
                    return new State (DeploymentState.Retracting);
                return new State (position >= Shared.Duration / 2 ? DeploymentState.Deployed : DeploymentState.Retracted);
            }
        }

        State IStateful<State>.ComputeState () => Current;

        /// <summary>
        /// The animation time now and its goal, for saving.
        /// </summary>
        internal (float Position, float Goal) Progress
        {
            get => (Position, timeGoal);
            set {
                startPosition = value.Position;
                timeGoal = value.Goal;
                startTime = Universe.GetElapsedSeconds ();
            }
        }

        /// <summary>
        /// Gives the animations of the same kind of part in the same tree the goal matching a
        /// state: full length when deployed, zero when retracted, else the same time.
        /// </summary>
        void ApplyToMirroredParts (float timeGoal, DeploymentState state)
        {
            foreach (var mirror in part.Tree.Modules.Get<KeyframeAnimationModule> ()) {
                if (mirror == this || mirror.part.Template.Id != part.Template.Id)
                    continue;
                mirror.TimeGoal = state switch {
                    DeploymentState.Deployed => mirror.Shared.Duration,
                    DeploymentState.Retracted => 0,
                    _ => timeGoal
                };
            }
        }
    }

    /// <summary>
    /// A light: shines while the vehicle's lights are on and it has power.
    /// </summary>
    public class LightModule
    {
        readonly Part part;

        public LightModule (Part part)
        {
            this.part = part;
        }

        public bool IsActive
        {
            get {
                var vehicle = part.Tree.OwningVehicle;
                return vehicle != null && vehicle.LightsOn && ElectricalCircuits.HasPower (part.Tree);
            }
        }
    }

    /// <summary>
    /// A magnetic scoop: while on, collects a substance from the solar wind into its part, at a
    /// rate that grows with the wind's pressure.
    /// </summary>
    public class MagneticScoop : IStateful<MagneticScoopState>
    {
        /// <summary>
        /// Wind pressure at which the rated collection rate is reached, in Pa.
        /// </summary>
        const double RatedPressure = 2e-9;

        readonly Part part;
        readonly float ratedRate;

        /// <summary>
        /// A scoop collecting a substance at a rated rate in kg/s.
        /// </summary>
        public MagneticScoop (Part part, SubstancePhase collects, float ratedRate)
        {
            this.part = part;
            Collects = collects;
            this.ratedRate = ratedRate;
        }

        public bool IsOn { get; set; }

        public SubstancePhase Collects { get; }

        internal MagneticScoopState Current
        {
            get {
                var vehicle = part.Tree.OwningVehicle;
                if (!IsOn || vehicle == null)
                    return default;
                var wind = Radiation.ComputeSolarWindAt (vehicle.GetPositionEcl (), Universe.GetElapsedSeconds ());
                return new MagneticScoopState ((float)(ratedRate * Math.Min (1, wind.Pressure / RatedPressure)));
            }
        }

        MagneticScoopState IStateful<MagneticScoopState>.ComputeState () => Current;

        /// <summary>
        /// Stores what is collected in dt seconds in the part's container of the substance.
        /// </summary>
        internal void Step (double dt)
        {
            double mass = Current.CollectionRate * dt;
            foreach (var mole in part.SubtreeModules.Get<Mole> ())
                if (mole.Part == part && mole.SubstancePhase == Collects)
                    mass -= mole.Put (mass);
        }
    }

    /// <summary>
    /// The state of a magnetic scoop.
    /// </summary>
    public readonly struct MagneticScoopState
    {
        internal MagneticScoopState (float collectionRate)
        {
            CollectionRate = collectionRate;
        }

        /// <summary>
        /// Mass collected per second, in kg/s.
        /// </summary>
        public float CollectionRate { get; }
    }
}
