using System;
using System.Collections.Generic;
using KRPC.Service.Attributes;
using KRPC.SpaceCenter.ExtensionMethods;
using KRPC.SpaceCenter.Services;

namespace KRPC.Drawing
{
    /// <summary>
    /// A drawing of a circular arc.
    /// </summary>
    [KRPCClass (Service = "Drawing")]
    public class Arc : FramedPath<Arc>
    {
        Vector3d center;
        Vector3d normal;
        Vector3d startDirection;
        double angle;
        double radius;

        const int segmentsPerTurn = 64;
        const int minSegments = 8;
        
        internal Arc (Vector3d arcCenter, Vector3d arcNormal, Vector3d arcStartDirection, double arcAngle, double arcRadius, ReferenceFrame referenceFrame, bool visible)
        {
            // The constructor does not call CheckPlane. An invalid plane draws nothing instead of
            // throwing.
            center = arcCenter;
            normal = arcNormal;
            startDirection = arcStartDirection;
            angle = arcAngle;
            radius = arcRadius;
            ReferenceFrame = referenceFrame;
            Visible = visible;
        }
        
        /// <summary>
        /// Uses the same 1e-9 threshold as Points, so a setter rejects the inputs for which Points
        /// would return no points.
        /// </summary>
        internal static void CheckPlane (Vector3d normal, Vector3d startDirection)
        {
            if (normal.magnitude < 1e-9)
                throw new ArgumentException ("The normal must not be zero");
            if (Vector3d.Exclude (normal, startDirection).magnitude < 1e-9)
                throw new ArgumentException ("The start direction must not be parallel to the normal");
        }
        
        /// <summary>
        /// Returns segments + 1 points from the start to the end of the arc inclusive, or an empty
        /// list when the normal is zero or the start direction is parallel to it. For example, an
        /// angle of pi gives ceil(64 * pi / 2pi) = 32 segments and 33 points, while an angle of 0.1
        /// gives 2, which is raised to the minimum of 8.
        /// </summary>
        internal static IList<Vector3d> Points (Vector3d center, Vector3d normal, Vector3d startDirection, double angle, double radius)
        {
            var points = new List<Vector3d> ();
            var n = normal.normalized;
            // Removes the component along the normal, which puts the start direction in the arc's
            // plane. Its length does not matter because it is normalized below.
            var d = Vector3d.Exclude (n, startDirection);
            if (n.magnitude < 1e-9 || d.magnitude < 1e-9)
                return points;
            d = d.normalized;
            // Together with d, this makes an orthonormal basis of the plane. Positive angles turn
            // from d towards n x d.
            var t = Vector3d.Cross (n, d);
            // Clamps the angle to one full turn either way, so the arc never overlaps itself and
            // never has more than 64 segments.
            angle = Math.Max (-2.0 * Math.PI, Math.Min (2.0 * Math.PI, angle));
            var segments = Math.Max (minSegments, (int)Math.Ceiling (segmentsPerTurn * Math.Abs (angle) / (2.0 * Math.PI)));
            for (var i = 0; i <= segments; i++) {
                var a = angle * i / segments;
                points.Add (center + radius * (Math.Cos (a) * d + Math.Sin (a) * t));
            }
            return points;
        }
        
        protected override IList<Vector3d> WorldPoints ()
        {
            var points = Points (center, normal, startDirection, angle, radius);
            for (var i = 0; i < points.Count; i++)
                points [i] = ReferenceFrame.PositionToWorldSpace (points [i]);
            return points;
        }
        
        /// <summary>
        /// The ends are not joined, even for a full turn.
        /// </summary>
        protected override bool Closed {
            get { return false; }
        }

        /// <summary>
        /// Center of the arc.
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> Center {
            get { return center.ToTuple (); }
            set { center = value.ToVector (); }
        }
        
        /// <summary>
        /// The normal to the plane that the arc lies in.
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> Normal {
            get { return normal.ToTuple (); }
            set {
                var n = value.ToVector ();
                // The value is checked against the current start direction before it is assigned,
                // so a rejected value leaves the arc unchanged.
                CheckPlane (n, startDirection);
                normal = n;
            }
        }
        
        /// <summary>
        /// The start direction of the arc, in the perpendicular plane to <see cref="Normal"/>.
        /// This vector is relative to <see cref="ReferenceFrame"/>. The length of this
        /// vector is irrelevant.
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> StartDirection {
            get { return startDirection.ToTuple (); }
            set {
                var dir = value.ToVector ();
                CheckPlane (normal, dir);
                startDirection = dir;
            }
        }
        
        /// <summary>
        /// The angle that the arc spans, in radians.
        /// The angle is measured in the direction <see cref="Normal"/> x <see cref="StartDirection"/>; that is,
        /// the left-hand side of the cross-product.
        /// </summary>
        [KRPCProperty]
        public double Angle {
            get { return angle; }
            set { angle = value; }
        }
        
        /// <summary>
        /// Radius of the arc, in meters.
        /// </summary>
        [KRPCProperty]
        public double Radius {
            get { return radius; }
            set { radius = value; }
        }
    }
}
