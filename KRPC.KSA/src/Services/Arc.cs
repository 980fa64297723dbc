/*
 * Holds an arc's center, plane normal, start direction, sweep angle and radius, and passes them to
 * the base class's arc drawing on each gizmo pass. The setters convert client tuples to vectors,
 * normalize the two directions and reject zero directions and non-positive radii. The constructor
 * assigns through these setters, so it enforces the same rules.
 */
using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using KRPC.Service.Attributes;
using Utils = KRPC.KSA.Utils;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// An arc around a center point, drawn in 3D with the game's gizmos
    /// </summary>
    [KRPCClass (Service = "KSA")]
    public class Arc : Drawable
    {
        double3 center;
        double3 normal;
        double3 startDirection;
        float radius;

        internal Arc (Tuple<double, double, double> center, Tuple<double, double, double> normal,
            Tuple<double, double, double> startDirection, float angle, float radius,
            ReferenceFrame referenceFrame, bool visible) : base (referenceFrame, visible)
        {
            Center = center;
            Normal = normal;
            StartDirection = startDirection;
            Angle = angle;
            Radius = radius;
        }

        [KRPCProperty]
        public Tuple<double, double, double> Center {
            get => Utils.Vectors.ToTuple (center);
            set => center = Utils.Vectors.ToVector (value);
        }

        [KRPCProperty]
        public Tuple<double, double, double> Normal {
            get => Utils.Vectors.ToTuple (normal);
            set => normal = Utils.Vectors.ToUnitVector (value, "Normal");
        }

        [KRPCProperty]
        public Tuple<double, double, double> StartDirection {
            get => Utils.Vectors.ToTuple (startDirection);
            set => startDirection = Utils.Vectors.ToUnitVector (value, "StartDirection");
        }

        [KRPCProperty]
        public float Angle { get; set; }

        [KRPCProperty]
        public float Radius {
            get => radius;
            set {
                // The negated comparison also rejects NaN, because NaN > 0 is false, so zero,
                // negative and NaN radii all throw.
                if (!(value > 0))
                    throw new ArgumentOutOfRangeException ("Radius");
                radius = value;
            }
        }

        internal override void DrawGizmos (GizmosRenderer gizmos, global::KSA.Camera camera)
        {
            // Removes the start direction's component along the normal so u lies in the arc's
            // plane; e.g. start (0.6,0,0.8) with normal (0,0,1) gives u = (0.6,0,0) before
            // normalizing.
            var u = startDirection - normal * double3.Dot (startDirection, normal);
            // A start direction parallel to the normal leaves almost nothing in the plane and
            // gives no usable axis, so nothing is drawn.
            if (u.LengthSquared () < 1e-12)
                return;
            u = u.Normalized ();
            // Normal and u are unit and orthogonal, so v is a unit vector in the plane
            // perpendicular to u; both are scaled by the radius.
            var v = double3.Cross (normal, u);
            DrawArc (gizmos, camera, center, u * radius, v * radius, Angle);
        }
    }
}
