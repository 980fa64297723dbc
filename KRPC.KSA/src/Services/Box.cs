/*
 * A wireframe box drawable, defined by its centre, full edge lengths and orientation quaternion in
 * the drawable's reference frame, and rendered as gizmos through DrawGizmos.
 */
using System;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KSA;

namespace KRPC.KSA.Services
{
    [KRPCClass (Service = "KSA")]
    public class Box : Drawable
    {
        /// <summary>
        /// These hold the internal vector forms; the public properties convert to and from kRPC
        /// tuples.
        /// </summary>
        double3 center;
        double3 size;
        doubleQuat rotation;

        internal Box(Tuple<double, double, double> center, Tuple<double, double, double> size, Tuple<double, double, double, double> rotation, ReferenceFrame referenceFrame, bool visible)
            : base(referenceFrame, visible)
        {
            // Assigned through the properties so that the tuples are converted into the vector and
            // quaternion fields.
            Center = center;
            Size = size;
            Rotation = rotation;
        }

        [KRPCProperty]
        public Tuple<double, double, double> Center
        {
            get => center.ToTuple();
            set => center = value.ToVector();
        }

        [KRPCProperty]
        public Tuple<double, double, double> Size
        {
            get => size.ToTuple();
            set => size = value.ToVector();
        }

        [KRPCProperty]
        public Tuple<double, double, double, double> Rotation
        {
            get => rotation.ToTuple();
            set => rotation = value.ToRotation();
        }

        internal override void DrawGizmos(GizmosRenderer gizmos, global::KSA.Camera camera)
        {
            // Each extent is half the full edge length along the rotated box axis, mapped through
            // DirectionToEgo, e.g. size (2, 4, 6) gives extents of length 1, 2 and 3.
            double3 extX = DirectionToEgo(double3.UnitX.Transform(rotation)) * (size.X / 2.0);
            double3 extY = DirectionToEgo(double3.UnitY.Transform(rotation)) * (size.Y / 2.0);
            double3 extZ = DirectionToEgo(double3.UnitZ.Transform(rotation)) * (size.Z / 2.0);
            gizmos.DrawWireBox(ToEgo(camera, center), extX, extY, extZ, GizmoColor);
        }
    }
}
