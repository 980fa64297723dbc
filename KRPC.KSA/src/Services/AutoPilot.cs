using System;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;
using KSA.Kfs;
using Brutal.Numerics;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Interface for controlling the auto-pilot systems of a vehicle.
    /// </summary>
    [KRPCClass (Service = "KSA", GameScene = GameScene.Flight)]
    public class AutoPilot : Equatable<AutoPilot>, IGameObjectState
    {
        /// <summary>
        /// Wait always yields at least this many updates, even when the vehicle is already aligned,
        /// so that a target set just before the call has updates in which to take effect before the
        /// error is accepted.
        /// </summary>
        const int WaitSettleUpdates = 2;

        readonly global::KSA.Vehicle vehicle;

        internal AutoPilot (global::KSA.Vehicle vehicle)
        {
            this.vehicle = vehicle;
        }

        public override bool Equals (AutoPilot other)
        {
            return !ReferenceEquals (other, null) && vehicle == other.vehicle;
        }

        public GameObjectState GameObjectState { get => Utils.Vehicles.StateOf (vehicle); }

        public override int GetHashCode ()
        {
            return vehicle.GetHashCode ();
        }

        FlightComputer Computer { get => new Vehicle (vehicle).InternalVehicle.FlightComputer; }

        /// <summary>The flight computer, so long as no kFS program controls it.</summary>
        FlightComputer SteeredComputer {
            get {
                FlightComputer computer = Computer;
                // Throws only when kFS is enabled and a host reports control. A null KfsHost falls
                // through, because "?." yields null, which is not true.
                if (KfsPrototype.Enabled && vehicle.KfsHost?.Computer.UnderKfsControl == true)
                    throw new InvalidOperationException ("A kFS program controls the vehicle");
                return computer;
            }
        }

        /// <summary>
        /// Engage the auto-pilot, using the last custom attitude target, or the attitude relative
        /// to the surface if no custom attitude target has been set.
        /// </summary>
        [KRPCMethod]
        public void Engage ()
        {
            // Only the attitude mode changes, so the computer resumes whatever track target it
            // last held.
            SteeredComputer.AttitudeMode = FlightComputerAttitudeMode.Custom;
        }

        /// <summary>
        /// Disengage the auto-pilot, relinquishing control of the vehicle.
        /// If the vehicle does not have control authority, it will rotate due to any torque.
        /// </summary>
        [KRPCMethod]
        public void Disengage ()
        {
            SteeredComputer.AttitudeMode = FlightComputerAttitudeMode.Off;
        }

        /// <summary>
        /// Whether the auto-pilot is engaged.
        /// </summary>
        [KRPCProperty]
        public bool Engaged { get => Computer.AttitudeMode == FlightComputerAttitudeMode.Custom; }

        /// <summary>
        /// The current mode of the auto-pilot.
        /// <see cref="AutoPilotMode.Attitude"/> tracks a yaw/pitch/roll angle relative to the
        /// surface, and <see cref="AutoPilotMode.Hold"/> holds the inertial orientation set when it
        /// is engaged.
        /// Setting this does not engage the auto-pilot, but setting <see cref="AutoPilotMode.Other"/>
        /// is not allowed.
        /// </summary>
        [KRPCProperty]
        public AutoPilotMode Mode {
            get => GetMode (Computer);
            set {
                FlightComputer computer = SteeredComputer;
                switch (value) {
                case AutoPilotMode.Attitude:
                    // Keep an existing yaw/pitch/roll target, else use the current attitude
                    if (GetMode (computer) != AutoPilotMode.Attitude)
                        SetAttitude (computer, CurrentAttitude ());
                    break;
                case AutoPilotMode.Hold:
                    // Hold takes the orientation at the moment it is set, not a stored target.
                    computer.SetInertialNullRot ();
                    break;
                case AutoPilotMode.Other:
                    throw new ArgumentException ("The mode cannot be set to Other");
                default:
                    // Attitude, Hold and Other are handled above; ToTrackTarget throws for them.
                    computer.AttitudeTrackTarget = ToTrackTarget (value);
                    break;
                }
            }
        }

        /// <summary>
        /// The target pitch, between -90 and +90 degrees, or not-a-number if the auto-pilot is not
        /// tracking a yaw/pitch/roll attitude.
        /// </summary>
        [KRPCProperty]
        public float TargetPitch {
            get => (float)TargetAngle (1);
            set {
                CheckPitch (value);
                SetTargetAngle (1, value);
            }
        }

        /// <summary>
        /// The target heading, between 0 and 360 degrees, or not-a-number if the auto-pilot is not
        /// tracking a yaw/pitch/roll attitude.
        /// </summary>
        [KRPCProperty]
        public float TargetHeading {
            get => GetMode (Computer) == AutoPilotMode.Attitude ? (float)Flight.YawToHeading (Computer.CustomAttitudeTarget.Z) : float.NaN;
            set {
                CheckFinite (value);
                FlightComputer computer = SteeredComputer;
                // An existing surface target is the basis, so that pitch and roll stay as they
                // were; otherwise the current attitude is used, which throws if there is none.
                double3 target = GetMode (computer) == AutoPilotMode.Attitude ? computer.CustomAttitudeTarget : CurrentAttitude ();
                target.Z = Flight.HeadingToYaw (value);
                SetAttitude (computer, target);
            }
        }

        /// <summary>
        /// The target roll, or not-a-number if no roll is being tracked.
        /// </summary>
        [KRPCProperty]
        public float TargetRoll {
            get => Computer.RollMode == FlightComputerRollMode.None ? float.NaN : (float)TargetAngle (0);
            set {
                // NaN switches roll tracking off. Infinities still reach CheckFinite in
                // SetTargetAngle and throw.
                if (double.IsNaN (value)) {
                    SteeredComputer.RollMode = FlightComputerRollMode.None;
                } else {
                    // The angle is written before roll tracking is switched on, so a rejected
                    // value leaves the roll mode unchanged.
                    SetTargetAngle (0, value);
                    SteeredComputer.RollMode = FlightComputerRollMode.Angle;
                }
            }
        }

        /// <summary>
        /// Sets the target pitch and heading.
        /// </summary>
        [KRPCMethod]
        public void TargetPitchAndHeading (float pitch, float heading)
        {
            // Both arguments are checked before anything is written, so a bad heading never leaves
            // a new pitch behind.
            CheckPitch (pitch);
            CheckFinite (heading);
            FlightComputer computer = SteeredComputer;
            double3 target = GetMode (computer) == AutoPilotMode.Attitude ? computer.CustomAttitudeTarget : CurrentAttitude ();
            target.Y = DegreesToRadians (pitch);
            target.Z = Flight.HeadingToYaw (heading);
            SetAttitude (computer, target);
        }

        /// <summary>
        /// Whether the planned burn the vehicle is flying executes automatically.
        /// </summary>
        [KRPCProperty]
        public bool AutoBurn {
            get => Computer.BurnMode == FlightComputerBurnMode.Execute;
            set {
                FlightComputer computer = SteeredComputer;
                // Turning the burn on needs a planned burn; turning it off is always allowed.
                if (value && computer.Burn == null)
                    throw new InvalidOperationException ("The vehicle has no burn planned");
                computer.BurnMode = value ? FlightComputerBurnMode.Execute : FlightComputerBurnMode.Ignore;
            }
        }

        /// <summary>
        /// Sets the target pitch and heading so that the vehicle points along the given direction
        /// vector, expressed in the given reference frame.
        /// </summary>
        [KRPCMethod]
        public void TargetDirection (Tuple<double, double, double> direction, ReferenceFrame referenceFrame)
        {
            global::KSA.Vehicle internalVehicle = new Vehicle (vehicle).InternalVehicle;
            ReferenceFrame surfaceFrame = new ReferenceFrame (ReferenceFrame.Kind.VehicleSurface, internalVehicle);
            // The direction goes through the ecliptic frame into this vehicle's surface frame,
            // where pitch and heading are defined.
            double3 local = surfaceFrame.DirectionFromEcl (referenceFrame.DirectionToEcl (Utils.Vectors.ToVector (direction)));
            double length = local.Length ();
            // "!(length > 0)" rejects both zero and NaN lengths, and IsFinite rejects infinite
            // ones, before the division below.
            if (!(length > 0) || !double.IsFinite (length))
                throw new ArgumentException ("The direction is not a finite, non-zero vector");
            local /= length;
            // The clamp stops rounding from pushing Z just past ±1, which would make Asin return
            // NaN. Z = 0.5 gives a pitch of 30 degrees.
            double pitch = RadiansToDegrees (Math.Asin (Math.Clamp (local.Z, -1d, 1d)));
            // Heading is measured from +Y towards +X. (1, 0, 0) gives 90 and (0, -1, 0) gives 180.
            double heading = RadiansToDegrees (Math.Atan2 (local.X, local.Y));
            // Atan2 can be negative, so it is wrapped into 0 to 360. (-1, 0, 0) gives -90, which
            // becomes 270.
            TargetPitchAndHeading ((float)pitch, (float)(heading < 0 ? heading + 360 : heading));
        }

        /// <summary>
        /// The angle between the auto-pilot's current target direction, conventionally the pointing
        /// of the vehicle's forward axis, and the current direction, in degrees, or not-a-number if
        /// no rotation is being tracked.
        /// </summary>
        [KRPCProperty]
        public float Error {
            get {
                FlightComputer computer = Computer;
                if (computer.AttitudeMode != FlightComputerAttitudeMode.Custom)
                    return float.NaN;
                float3 angles = computer.ErrorAngles;
                // Only the Y and Z error angles count here, because X is the roll error reported
                // by RollError. For example, Y = 0.03 and Z = 0.04 rad give 0.05 rad, about 2.86
                // degrees.
                return (float)RadiansToDegrees (Math.Sqrt (angles.Y * angles.Y + angles.Z * angles.Z));
            }
        }

        /// <summary>
        /// The angle between the auto-pilot's target roll, if any, and the current roll, in degrees,
        /// or not-a-number if no rotation is being tracked.
        /// </summary>
        [KRPCProperty]
        public float RollError {
            get => Computer.AttitudeMode == FlightComputerAttitudeMode.Custom ? (float)RadiansToDegrees (Math.Abs (Computer.ErrorAngles.X)) : float.NaN;
        }

        /// <summary>
        /// Blocks until the target pitch, heading and roll have been reached.
        /// Fails if the auto-pilot is not engaged.
        /// </summary>
        [KRPCMethod]
        public void Wait ()
        {
            WaitForTarget (WaitSettleUpdates);
        }

        /// <summary>
        /// Waits until the current attitude is within the deadband of the target, and at least
        /// <paramref name="updates"/> updates have passed.
        /// </summary>
        void WaitForTarget (int updates)
        {
            FlightComputer computer = Computer;
            if (computer.AttitudeMode != FlightComputerAttitudeMode.Custom)
                throw new InvalidOperationException ("The auto-pilot is not engaged");
            // The deadband is doubled and converted to degrees; for example, an AngleDeadband of
            // 0.01 rad gives about 1.15 degrees.
            double deadband = RadiansToDegrees (2 * computer.AngleDeadband);
            // Roll is ignored while no roll is tracked, so RollError cannot hold the wait.
            bool rollReached = computer.RollMode == FlightComputerRollMode.None || RollError <= deadband;
            // NaN errors fail the "<=" test, so they count as not reached. Each yield retries with
            // one fewer settle update, never going below zero, and checks engagement again, so
            // disengaging during a wait makes it fail.
            if (updates > 0 || !(Error <= deadband) || !rollReached)
                throw new YieldException<Action> (() => WaitForTarget (Math.Max (0, updates - 1)));
        }

        static AutoPilotMode GetMode (FlightComputer computer)
        {
            switch (computer.AttitudeTrackTarget) {
            case FlightComputerAttitudeTrackTarget.Rot:
                // A Rot target counts as Attitude only in the surface frame, which is the frame
                // SetAttitude writes. Other frames report Other.
                return computer.AttitudeFrame == VehicleReferenceFrame.Surface ? AutoPilotMode.Attitude : AutoPilotMode.Other;
            case FlightComputerAttitudeTrackTarget.InertialNull:
                return AutoPilotMode.Hold;
            case FlightComputerAttitudeTrackTarget.DvProg:
                return AutoPilotMode.Prograde;
            case FlightComputerAttitudeTrackTarget.DvRetro:
                return AutoPilotMode.Retrograde;
            case FlightComputerAttitudeTrackTarget.OrbitalNormalProg:
                return AutoPilotMode.Normal;
            case FlightComputerAttitudeTrackTarget.OrbitalNormalRetro:
                return AutoPilotMode.AntiNormal;
            case FlightComputerAttitudeTrackTarget.OrbitalRadialOut:
                return AutoPilotMode.RadialOut;
            case FlightComputerAttitudeTrackTarget.OrbitalRadialIn:
                return AutoPilotMode.RadialIn;
            case FlightComputerAttitudeTrackTarget.SurfaceProg:
                return AutoPilotMode.SurfacePrograde;
            case FlightComputerAttitudeTrackTarget.SurfaceRetro:
                return AutoPilotMode.SurfaceRetrograde;
            default:
                return AutoPilotMode.Other;
            }
        }

        static FlightComputerAttitudeTrackTarget ToTrackTarget (AutoPilotMode mode)
        {
            switch (mode) {
            case AutoPilotMode.Prograde: return FlightComputerAttitudeTrackTarget.DvProg;
            case AutoPilotMode.Retrograde: return FlightComputerAttitudeTrackTarget.DvRetro;
            case AutoPilotMode.Normal: return FlightComputerAttitudeTrackTarget.OrbitalNormalProg;
            case AutoPilotMode.AntiNormal: return FlightComputerAttitudeTrackTarget.OrbitalNormalRetro;
            case AutoPilotMode.RadialOut: return FlightComputerAttitudeTrackTarget.OrbitalRadialOut;
            case AutoPilotMode.RadialIn: return FlightComputerAttitudeTrackTarget.OrbitalRadialIn;
            case AutoPilotMode.SurfacePrograde: return FlightComputerAttitudeTrackTarget.SurfaceProg;
            case AutoPilotMode.SurfaceRetrograde: return FlightComputerAttitudeTrackTarget.SurfaceRetro;
            default: throw new ArgumentOutOfRangeException (nameof (mode));
            }
        }

        static void SetAttitude (FlightComputer computer, double3 target)
        {
            // All three are set together so that GetMode reports Attitude afterwards and the
            // target angles are read in the surface frame.
            computer.AttitudeFrame = VehicleReferenceFrame.Surface;
            computer.AttitudeTrackTarget = FlightComputerAttitudeTrackTarget.Rot;
            computer.CustomAttitudeTarget = target;
        }

        /// <summary>
        /// The yaw/pitch/roll attitude of the vehicle relative to the surface, in radians.
        /// </summary>
        double3 CurrentAttitude ()
        {
            double3 attitude = Flight.AttitudeOf (new Vehicle (vehicle).InternalVehicle);
            // A NaN X marks a missing surface attitude; it is rejected here so it can never become
            // a target.
            if (double.IsNaN (attitude.X))
                throw new InvalidOperationException ("The vehicle has no attitude relative to the surface");
            return attitude;
        }

        /// <summary>
        /// A custom attitude target angle, in degrees, or not-a-number if the auto-pilot is not
        /// using the custom surface-relative attitude target.
        /// </summary>
        double TargetAngle (int axis)
        {
            FlightComputer computer = Computer;
            if (GetMode (computer) != AutoPilotMode.Attitude)
                return double.NaN;
            double3 target = computer.CustomAttitudeTarget;
            // Axis 0 is roll (X), 1 is pitch (Y), and anything else is yaw (Z).
            return RadiansToDegrees (axis == 0 ? target.X : axis == 1 ? target.Y : target.Z);
        }

        /// <summary>
        /// Sets a custom attitude target angle, in degrees, using the current target as the basis
        /// so that untouched angles do not change.
        /// </summary>
        void SetTargetAngle (int axis, double degrees)
        {
            CheckFinite (degrees);
            FlightComputer computer = SteeredComputer;
            // Angles on the other axes are kept from the existing surface target, or taken from
            // the current attitude if there is none.
            double3 target = GetMode (computer) == AutoPilotMode.Attitude ? computer.CustomAttitudeTarget : CurrentAttitude ();
            double radians = DegreesToRadians (degrees);
            if (axis == 0) target.X = radians;
            else if (axis == 1) target.Y = radians;
            else target.Z = radians;
            SetAttitude (computer, target);
        }

        static void CheckPitch (double degrees)
        {
            // Written as "!(<=)" so NaN is rejected too; 90 passes and 90.1 throws.
            if (!(Math.Abs (degrees) <= 90))
                throw new ArgumentOutOfRangeException (nameof (degrees), "The pitch is not between -90 and +90 degrees");
        }

        static void CheckFinite (double degrees)
        {
            // Rejects NaN and both infinities.
            if (!double.IsFinite (degrees))
                throw new ArgumentException ("The angle is not a finite number");
        }

        static double DegreesToRadians (double degrees) => degrees * (Math.PI / 180);

        static double RadiansToDegrees (double radians) => radians * (180 / Math.PI);
    }
}
