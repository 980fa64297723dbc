using System;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.KSA.Services {

    /// <summary>
    /// A gimbal that deflects an engine's nozzles to steer it.
    /// Obtained from <see cref="Part.Gimbals"/> or <see cref="Engine.Gimbals"/>.
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public partial class Gimbal : Equatable<Gimbal>, IGameObjectState {

        /// <summary>
        /// Equality and hashing use this wrapped gimbal.
        /// </summary>
        readonly global::KSA.Gimbal gimbal;

        internal Gimbal (Part part, global::KSA.Gimbal gimbal) {
            Part = part;
            this.gimbal = gimbal;
        }

        /// <inheritdoc/>
        public override bool Equals (Gimbal other) => other is not null && gimbal == other.gimbal;

        /// <inheritdoc/>
        public GameObjectState GameObjectState => Part.GameObjectState;

        /// <inheritdoc/>
        public override int GetHashCode () => gimbal.GetHashCode ();

        /// <summary>
        /// The part where the gimbal is installed.
        /// </summary>
        [KRPCProperty]
        public Part Part { get; }

        /// <summary>
        /// Current deflection about the y axis, in degrees.
        /// </summary>
        [KRPCProperty]
        public float AngleY => (float)Degrees (State.AngleY);

        /// <summary>
        /// Current deflection about the z axis, in degrees.
        /// </summary>
        [KRPCProperty]
        public float AngleZ => (float)Degrees (State.AngleZ);

        /// <summary>
        /// Largest permitted deflection about the y axis, in degrees.
        /// </summary>
        [KRPCProperty]
        public float MaxAngleY {
            get {
                _ = Part.InternalPart;
                // The limit is stored in radians and converted for the caller.
                return (float)Degrees (gimbal.AxisY.MaxAngle);
            }
        }

        /// <summary>
        /// Largest permitted deflection about the z axis, in degrees.
        /// </summary>
        [KRPCProperty]
        public float MaxAngleZ {
            get {
                _ = Part.InternalPart;
                return (float)Degrees (gimbal.AxisZ.MaxAngle);
            }
        }

        /// <summary>
        /// Whether the gimbal steers an active engine.
        /// </summary>
        [KRPCProperty]
        public bool Active {
            get {
                _ = Part.InternalPart;
                // A gimbal without a controller reports inactive.
                return gimbal.Controller?.HasActiveEngine () ?? false;
            }
        }

        /// <summary>
        /// Rotation of the gimbal, in the given reference frame, as a quaternion of the form
        /// $$ (x, y, z, w) $$.
        /// </summary>
        [KRPCMethod]
        public Tuple<double, double, double, double> Rotation (ReferenceFrame referenceFrame) {
            var vehicle = Part.InternalVehicle;
            // Order matters: gimbal to assembly, then assembly to vehicle assembly, gives the
            // gimbal in the vehicle's body-fixed frame before the rotation to Ecl.
            var bodyFixed = doubleQuat.Concatenate (gimbal.Gimbal2Asmb, gimbal.Parent.Asmb2VehicleAsmb);
            var ecl = doubleQuat.Concatenate (bodyFixed, vehicle.GetBodyFixed2Ecl ());
            return referenceFrame.RotationFromEcl (ecl).ToTuple ();
        }

        /// <summary>
        /// A gimbal steers an engine when any nozzle of its controller belongs to a rocket of that
        /// engine controller. Nozzles without a rocket are skipped, and no controller means false.
        /// </summary>
        internal bool Steers (global::KSA.EngineController engine) {
            var controller = gimbal.Controller;
            if (controller is null)
                return false;
            foreach (var nozzle in controller.Data.Nozzles) {
                if (nozzle.Rocket?.Controller == engine)
                    return true;
            }
            return false;
        }

        private static double Degrees (double radians) => radians * (180 / Math.PI);

        private global::KSA.GimbalState State => ModuleStates.Of<global::KSA.Gimbal, global::KSA.GimbalState> (Part.InternalVehicle, gimbal);
    }
}
