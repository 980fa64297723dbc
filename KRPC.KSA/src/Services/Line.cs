using System;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KSA;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Line segment of the gizmos overlay.
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public class Line : Drawable
    {
        /// <summary>
        /// Ends are kept in the reference frame and converted only when drawing.
        /// </summary>
        double3 start;
        double3 end;

        internal Line (Tuple<double, double, double> start, Tuple<double, double, double> end,
            ReferenceFrame referenceFrame, bool visible) :
            base(referenceFrame, visible)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// First end of the line segment, in meters, in the reference frame
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> Start
        {
            get => start.ToTuple();
            set => start = value.ToVector();
        }

        /// <summary>
        /// Second end of the line segment, in meters, in the reference frame
        /// </summary>
        [KRPCProperty]
        public Tuple<double, double, double> End
        {
            get => end.ToTuple();
            set => end = value.ToVector();
        }

        internal override void DrawGizmos (GizmosRenderer gizmos, global::KSA.Camera camera)
        {
            // The ends are converted to camera space on every draw, so the line follows the
            // reference frame as it moves.
            gizmos.DrawLine(ToEgo(camera, start), ToEgo(camera, end), GizmoColor);
        }
    }
}
