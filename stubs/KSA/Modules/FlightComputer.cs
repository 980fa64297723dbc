// Stands in for the game's flight computer: attitude modes and targets with their pointing error
// (it turns the vehicle towards the target while engaged), manual thrust and RCS modes, the plan
// of maneuver burns with the timing of the next one, and the flight plan (the predicted
// trajectory with the burns in it).
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;

namespace KSA
{
    public enum FlightComputerAttitudeMode
    {
        Off,
        Custom
    }

    public enum FlightComputerAttitudeTrackTarget
    {
        Rot,
        InertialNull,
        DvProg,
        DvRetro,
        OrbitalNormalProg,
        OrbitalNormalRetro,
        OrbitalRadialOut,
        OrbitalRadialIn,
        SurfaceProg,
        SurfaceRetro
    }

    public enum FlightComputerBurnMode
    {
        Ignore,
        Execute
    }

    public enum FlightComputerManualThrustMode
    {
        NORMAL,
        PULSE
    }

    public enum FlightComputerRCSMode
    {
        Kill,
        Fire
    }

    public enum FlightComputerRollMode
    {
        None,
        Angle
    }

    /// <summary>
    /// The flight computer of a vehicle.
    /// </summary>
    public class FlightComputer
    {
        /// <summary>
        /// Fastest turn while steering, in rad/s.
        /// </summary>
        const double TurnRate = 10 * Math.PI / 180;

        readonly Vehicle vehicle;
        doubleQuat inertialTarget = doubleQuat.Identity;

        internal FlightComputer (Vehicle vehicle)
        {
            this.vehicle = vehicle;
            BurnPlan = new BurnPlan (vehicle);
        }

        public FlightComputerAttitudeMode AttitudeMode { get; set; }

        public FlightComputerAttitudeTrackTarget AttitudeTrackTarget { get; set; }

        /// <summary>
        /// Roll, pitch and yaw in radians, in the attitude frame, for the Rot track target.
        /// </summary>
        public double3 CustomAttitudeTarget { get; set; }

        public FlightComputerRollMode RollMode { get; set; }

        public FlightComputerBurnMode BurnMode { get; set; }

        public VehicleReferenceFrame AttitudeFrame { get; set; }

        public FlightComputerManualThrustMode ManualThrustMode { get; set; }

        public FlightComputerRCSMode RCSMode { get; set; }

        /// <summary>
        /// Pointing error tolerated, in radians.
        /// </summary>
        public double AngleDeadband => 0.5 * Math.PI / 180;

        public BurnPlan BurnPlan { get; }

        /// <summary>
        /// Timing of the first burn still to come, if any.
        /// </summary>
        public BurnTarget Burn
        {
            get {
                var burn = BurnPlan.FindFirstExecutableBurn ();
                return burn == null ? null : BurnTarget.For (vehicle, burn);
            }
        }

        /// <summary>
        /// Holds the present orientation.
        /// </summary>
        public void SetInertialNullRot ()
        {
            AttitudeTrackTarget = FlightComputerAttitudeTrackTarget.InertialNull;
            inertialTarget = vehicle.GetHelm2Cci ();
        }

        public void AddBurn (Burn burn) => BurnPlan.Add (burn);

        public void RemoveBurn (Burn burn) => BurnPlan.Remove (burn);

        /// <summary>
        /// Takes a change of a burn's time or delta-v into the plan.
        /// </summary>
        public void BurnUpdated (Burn burn) => BurnPlan.Changed ();

        /// <summary>
        /// The rotation, in the helm axes, from the present orientation to the target one.
        /// </summary>
        doubleQuat Correction
        {
            get {
                var current = vehicle.GetHelm2Cci ();
                var position = vehicle.GetPositionCci ();
                var velocity = vehicle.GetVelocityCci ();
                double3 direction;
                switch (AttitudeTrackTarget) {
                case FlightComputerAttitudeTrackTarget.Rot:
                    return current.Inverse () * TargetRotation (current);
                case FlightComputerAttitudeTrackTarget.InertialNull:
                    return current.Inverse () * inertialTarget;
                case FlightComputerAttitudeTrackTarget.DvProg: direction = velocity; break;
                case FlightComputerAttitudeTrackTarget.DvRetro: direction = -velocity; break;
                case FlightComputerAttitudeTrackTarget.OrbitalNormalProg: direction = double3.Cross (position, velocity); break;
                case FlightComputerAttitudeTrackTarget.OrbitalNormalRetro: direction = -double3.Cross (position, velocity); break;
                case FlightComputerAttitudeTrackTarget.OrbitalRadialOut: direction = position; break;
                case FlightComputerAttitudeTrackTarget.OrbitalRadialIn: direction = -position; break;
                case FlightComputerAttitudeTrackTarget.SurfaceProg: direction = vehicle.GetSurfaceVelocityCci (); break;
                default: direction = -vehicle.GetSurfaceVelocityCci (); break;
                }
                // Yaw, then pitch, that bring the helm's x axis onto the direction.
                var local = direction.Transform (current.Inverse ());
                if (local == double3.Zero)
                    return doubleQuat.Identity;
                double yaw = Math.Atan2 (local.Y, local.X);
                double pitch = Math.Atan2 (-local.Z, Math.Sqrt (local.X * local.X + local.Y * local.Y));
                return doubleQuat.CreateFromAxisAngle (double3.UnitZ, yaw) * doubleQuat.CreateFromAxisAngle (double3.UnitY, pitch);
            }
        }

        /// <summary>
        /// The helm-to-CCI rotation of the custom roll, pitch and yaw in the attitude frame; the
        /// present roll is kept while roll is not tracked.
        /// </summary>
        doubleQuat TargetRotation (doubleQuat current)
        {
            doubleQuat frame = doubleQuat.Identity;
            var position = vehicle.GetPositionCci ();
            if (AttitudeFrame == VehicleReferenceFrame.Surface)
                frame = VehicleReferenceFrameEx.GetEnuBody2Cci (position) ?? doubleQuat.Identity;
            else if (AttitudeFrame == VehicleReferenceFrame.Orbital)
                frame = VehicleReferenceFrameEx.GetVlf2Cci (position, vehicle.GetVelocityCci ()) ?? doubleQuat.Identity;
            var target = CustomAttitudeTarget;
            if (RollMode == FlightComputerRollMode.None)
                target.X = (frame.Inverse () * current).ToRollPitchYawRadians ().X;
            var relative = doubleQuat.CreateFromAxisAngle (double3.UnitZ, target.Z)
                * doubleQuat.CreateFromAxisAngle (double3.UnitY, target.Y)
                * doubleQuat.CreateFromAxisAngle (double3.UnitX, target.X);
            return frame * relative;
        }

        /// <summary>
        /// Roll, pitch and yaw errors in radians while engaged; zero otherwise.
        /// </summary>
        public float3 ErrorAngles =>
            AttitudeMode == FlightComputerAttitudeMode.Custom ? float3.Pack (Correction.ToRollPitchYawRadians ()) : default;

        /// <summary>
        /// While engaged and in control, turns the vehicle towards the target, no faster than the
        /// turn rate; drops burns whose time has passed.
        /// </summary>
        internal void Step (double dt)
        {
            BurnPlan.DropPast ();
            if (AttitudeMode != FlightComputerAttitudeMode.Custom || !vehicle.IsControllable || !(dt > 0))
                return;
            var correction = Correction.Normalized ();
            if (correction.W < 0)
                correction = new doubleQuat (-correction.X, -correction.Y, -correction.Z, -correction.W);
            double angle = 2 * Math.Acos (Math.Clamp (correction.W, -1, 1));
            if (angle > TurnRate * dt) {
                var axis = new double3 (correction.X, correction.Y, correction.Z).NormalizeOrZero ();
                correction = doubleQuat.CreateFromAxisAngle (axis, TurnRate * dt);
            }
            var helm2Cce = doubleQuat.Concatenate (vehicle.GetHelm2Cci () * correction, vehicle.Parent.GetCci2Cce ());
            vehicle.Body2Cce = doubleQuat.Concatenate (vehicle.Helm2Body.Inverse (), helm2Cce).Normalized ();
            vehicle.BodyRates = double3.Zero;
        }
    }

    /// <summary>
    /// The timing of a burn for the vehicle's engines: the burn is centred on its time.
    /// </summary>
    public class BurnTarget
    {
        BurnTarget (UniverseTime ignitionTime, float3 deltaVToGoCci, double burnDuration)
        {
            IgnitionTime = ignitionTime;
            DeltaVToGoCci = deltaVToGoCci;
            BurnDuration = burnDuration;
        }

        /// <summary>
        /// The end of time when the vehicle has no engine with propellant.
        /// </summary>
        public UniverseTime IgnitionTime { get; }

        /// <summary>
        /// Delta-v still to give, in CCI axes, in m/s.
        /// </summary>
        public float3 DeltaVToGoCci { get; }

        /// <summary>
        /// In s.
        /// </summary>
        public double BurnDuration { get; }

        internal static BurnTarget For (Vehicle vehicle, Burn burn)
        {
            var rockets = vehicle.Parts.Modules.Get<EngineController> ().ToArray ()
                .Where (engine => engine.IsPropellantAvailable).SelectMany (engine => engine.Rockets).ToArray ();
            float pressure = vehicle.PhysicsEnvironment.AtmosphericPressure;
            double thrust = rockets.Sum (rocket => rocket.ThrustAt (pressure));
            double flow = rockets.Sum (rocket => rocket.MassFlowMax);
            var patch = burn.Patch;
            var toGo = default (float3);
            if (patch != null) {
                var state = patch.Orbit.GetStateVectorsAt (burn.Time);
                if (VehicleReferenceFrameEx.GetVlf2Cci (state.PositionCci, state.VelocityCci) is { } vlf2Cci)
                    toGo = float3.Pack (burn.DeltaVVlf.Transform (vlf2Cci));
            }
            if (!(thrust > 0) || !(flow > 0))
                return new BurnTarget (UniverseTime.EndOfTime, toGo, double.NaN);
            double exhaust = thrust / flow;
            double duration = vehicle.TotalMass * exhaust / thrust * (1 - Math.Exp (-burn.DeltaVVlf.Length () / exhaust));
            return new BurnTarget (burn.Time + (-duration / 2), toGo, duration);
        }
    }

    /// <summary>
    /// A maneuver burn: a delta-v in the velocity-local frame at a time on the trajectory.
    /// </summary>
    public class Burn
    {
        readonly Vehicle vehicle;
        UniverseTime time;
        double3 deltaVVlf;

        Burn (Vehicle vehicle, UniverseTime time, double3 deltaVVlf, PatchedConic patch)
        {
            this.vehicle = vehicle;
            this.time = time;
            this.deltaVVlf = deltaVVlf;
            PlannedPatch = patch;
            FlightPlan = new FlightPlan (vehicle, this);
        }

        /// <summary>
        /// A burn of a vehicle at a point of a patch of its flight plan.
        /// </summary>
        public static Burn Create (StateVectors point, double time, double3 deltaVVlf, PatchedConic patch, Vehicle vehicle) =>
            new (vehicle, point.StateTime.IsValid () ? point.StateTime : new UniverseTime (time), deltaVVlf, patch);

        /// <summary>
        /// The burn's predicted trajectory: the vehicle's plan from the patch after the burn on.
        /// </summary>
        public FlightPlan FlightPlan { get; }

        public UniverseTime Time
        {
            get => time;
            set {
                time = value;
                vehicle.FlightPlan.Invalidate ();
            }
        }

        public double3 DeltaVVlf
        {
            get => deltaVVlf;
            set {
                deltaVVlf = value;
                vehicle.FlightPlan.Invalidate ();
            }
        }

        /// <summary>
        /// The patch of the flight plan the burn starts from, as the plan last placed it.
        /// </summary>
        internal PatchedConic PlannedPatch { get; set; }

        public PatchedConic Patch
        {
            get {
                vehicle.FlightPlan.Refresh ();
                return PlannedPatch;
            }
        }

        /// <summary>
        /// Whether the burn belongs to the departure from a parent body; never for burns made
        /// through the plan.
        /// </summary>
        public bool ParentDepartureBurn { get; internal set; }

        /// <summary>
        /// The first patch after the burn, from the patch it starts from.
        /// </summary>
        public PatchedConic GetPostBurnPatch ()
        {
            var patch = Patch;
            return patch == null ? null : After (patch).FirstOrDefault ();
        }

        /// <summary>
        /// The trajectory after the burn from a patch: the delta-v added at the burn's time.
        /// </summary>
        internal List<PatchedConic> After (PatchedConic patch)
        {
            var state = patch.Orbit.GetStateVectorsAt (time);
            if (VehicleReferenceFrameEx.GetVlf2Cci (state.PositionCci, state.VelocityCci) is not { } vlf2Cci)
                return new List<PatchedConic> ();
            var orbit = Orbit.CreateFromStateCci (patch.Orbit.Parent, time, state.PositionCci,
                state.VelocityCci + deltaVVlf.Transform (vlf2Cci), patch.Orbit.OrbitLineColor);
            return PatchedConic.Propagate (orbit, time);
        }
    }

    /// <summary>
    /// The burns of a vehicle, in time order.
    /// </summary>
    public class BurnPlan
    {
        readonly Vehicle vehicle;
        readonly List<Burn> burns = new ();

        internal BurnPlan (Vehicle vehicle)
        {
            this.vehicle = vehicle;
        }

        internal IEnumerable<Burn> Burns => burns;

        public int BurnCount => burns.Count;

        public bool TryGetBurn (int index, out Burn burn)
        {
            burn = index >= 0 && index < burns.Count ? burns [index] : null;
            return burn != null;
        }

        /// <summary>
        /// The first burn whose time is still to come.
        /// </summary>
        public Burn FindFirstExecutableBurn ()
        {
            var now = Universe.GetElapsedTime ();
            return burns.FirstOrDefault (burn => burn.Time > now && !burn.ParentDepartureBurn);
        }

        internal void Add (Burn burn)
        {
            if (!burns.Contains (burn))
                burns.Add (burn);
            Changed ();
        }

        internal void Remove (Burn burn)
        {
            burns.Remove (burn);
            Changed ();
        }

        internal void Changed ()
        {
            burns.Sort ((a, b) => a.Time.Seconds ().CompareTo (b.Time.Seconds ()));
            vehicle.FlightPlan.Invalidate ();
        }

        /// <summary>
        /// Drops the burns whose time has passed.
        /// </summary>
        internal void DropPast ()
        {
            var now = Universe.GetElapsedTime ();
            if (burns.RemoveAll (burn => burn.Time < now) > 0)
                Changed ();
        }
    }

    /// <summary>
    /// The predicted trajectory of a vehicle: its orbit's patches, cut at each planned burn and
    /// continued from the orbit after it; or, for a burn, those patches from the burn on.
    /// </summary>
    public class FlightPlan
    {
        readonly Vehicle vehicle;
        readonly Burn burn;
        List<PatchedConic> patches;
        Orbit builtFrom;

        internal FlightPlan (Vehicle vehicle, Burn burn = null)
        {
            this.vehicle = vehicle;
            this.burn = burn;
        }

        internal void Invalidate () => patches = null;

        public List<PatchedConic> Patches
        {
            get {
                if (burn != null)
                    return burn.Patch == null ? new List<PatchedConic> () :
                        vehicle.FlightPlan.Patches.SkipWhile (patch => patch.StartTime < burn.Time).ToList ();
                Refresh ();
                return patches;
            }
        }

        /// <summary>
        /// Rebuilds the patches when the orbit, the burns or the current patch have changed.
        /// </summary>
        internal void Refresh ()
        {
            var now = Universe.GetElapsedTime ();
            if (patches != null && builtFrom == vehicle.Orbit && (patches.Count == 0 || now < patches [0].EndTime))
                return;
            builtFrom = vehicle.Orbit;
            var result = PatchedConic.Propagate (vehicle.Orbit, now);
            foreach (var burn in vehicle.BurnPlan.Burns) {
                var time = burn.Time;
                int index = result.FindIndex (patch => patch.StartTime < time && time <= patch.EndTime);
                if (index < 0) {
                    burn.PlannedPatch = null;
                    continue;
                }
                var before = result [index];
                burn.PlannedPatch = before;
                result = result.Take (index)
                    .Append (new PatchedConic (before.Orbit, before.StartTime, time, PatchTransition.Burn))
                    .Concat (burn.After (before)).ToList ();
            }
            patches = result;
        }

        /// <summary>
        /// The patch the trajectory is on at a time; null past its end.
        /// </summary>
        public PatchedConic TryFindPatch (UniverseTime time) =>
            Patches.FirstOrDefault (patch => patch.StartTime <= time && time < patch.EndTime);
    }
}
