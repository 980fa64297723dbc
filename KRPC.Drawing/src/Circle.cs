/*
 * Draws a closed circle by reusing the arc point generator with a full turn. WorldPoints chooses a
 * start direction in the circle's plane and takes the points from Arc.Points. It drops the last
 * point because it repeats the first, then converts the rest from the reference frame to world
 * space. Closed reports the path as closed.
 */
using System;
using System.Collections.Generic;
using KRPC.Service;
using KRPC.Service.Attributes;
using KRPC.SpaceCenter.ExtensionMethods;
using KRPC.SpaceCenter.Services;

namespace KRPC.Drawing
{
    /// <summary>
    /// A drawing of a circle.
    /// </summary>
    [KRPCClass (Service = "Drawing")]
    public class Circle : FramedPath<Circle>
    {
        Vector3d center;
        Vector3d normal;
        double radius;
        
        internal Circle (Vector3d circleCenter, Vector3d circleNormal, double circleRadius, ReferenceFrame referenceFrame, bool visible)
        {
            center = circleCenter;
            normal = circleNormal;
            radius = circleRadius;
            ReferenceFrame = referenceFrame;
            Visible = visible;
        }
        
        internal static void CheckNormal (Vector3d normal)
        {
            if (normal.magnitude < 1e-9)
                throw new ArgumentException ("The normal must not be zero");
        }
        
        protected override IList<Vector3d> WorldPoints ()
        {
            // Projecting the x axis onto the plane gives a start direction; if the normal is
            // parallel to x the projection vanishes, and the y axis, which then lies in the plane,
            // is used.
            var startDirection = Vector3d.Exclude (normal, new Vector3d (1.0, 0.0, 0.0));
            if (startDirection.magnitude < 1e-9)
                startDirection = new Vector3d (0.0, 1.0, 0.0);
            // A full turn gives max(8, ceil(64 × 2π / 2π)) = 64 segments and 65 points, the last
            // landing on the first; Arc.Points returns an empty list for a near-zero normal, hence
            // the count check.
            var points = Arc.Points (center, normal, startDirection, 2.0 * Math.PI, radius);
            if (points.Count > 0)
                points.RemoveAt (points.Count - 1);
            for (var i = 0; i < points.Count; i++)
                points [i] = ReferenceFrame.PositionToWorldSpace (points [i]);
            return points;
        }
        
        protected override bool Closed {
            get { return true; }
        }
        
        /// <summary>
        /// Center of the circle.
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> Center {
            get { return center.ToTuple (); }
            set { center = value.ToVector (); }
        }
        
        /// <summary>
        /// The normal to the plane that the circle lies in.
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> Normal {
            get { return normal.ToTuple (); }
            set {
                var n = value.ToVector ();
                // Rejects a near-zero normal, for which Arc.Points would return no points.
                CheckNormal (n);
                normal = n;
            }
        }

        /// <summary>
        /// Radius of the circle, in meters.
        /// </summary>
        [KRPCProperty]
        public double Radius {
            get { return radius; }
            set { radius = value; }
        }
    }
}
