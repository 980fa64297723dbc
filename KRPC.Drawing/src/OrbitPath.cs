using System.Collections.Generic;
using KRPC.Service.Attributes;

namespace KRPC.Drawing
{
    /// <summary>
    /// A path displayed representing the trajectory of an orbit.
    /// Obtained by calling <see cref="DrawingService.AddOrbitPath"/>.
    /// </summary>
    [KRPCClass (Service = "Drawing")]
    public class OrbitPath : Path<OrbitPath>
    {
        const int segmentsPerTurn = 256;
        const int minSegments = 8;
        /// <summary>
        /// Stops short of the hyperbola's asymptote, where the radius is infinite. For e = 2, the
        /// asymptote is acos(-0.5) ≈ 2.094 rad, and the limit used is ≈ 2.073 rad.
        /// </summary>
        const double asymptoteFraction = 0.99;
        double startTrueAnomaly;
        double endTrueAnomaly;

        /// <summary />
        internal OrbitPath (KRPC.SpaceCenter.Services.Orbit orbit, bool visible)
        {
            Orbit = orbit;
            WholeOrbit = true;
            Visible = visible;
        }

        /// <summary />
        protected override bool CanBeDrawn {
            get { return GameObjectState == Utils.GameObjectState.Exists && Orbit.GameObjectState == Utils.GameObjectState.Exists; }
        }

        /// <summary>
        /// Whether the orbit path should be a closed circle/ellipse.
        /// True when drawing a whole orbit that doesn't encounter a body.
        /// </summary>
        protected override bool Closed {
            get { return WholeOrbit && MaxTrueAnomaly (Orbit.InternalOrbit) >= System.Math.PI; }
        }

        /// <summary>
        /// Maximum true anomaly that a body in the given orbit can have, in radians:
        /// the asymptote of a hyperbola, and/or when the radius goes outside the sphere of influence.
        /// <para />
        /// <see cref="System.Math.PI"/> when the orbit is a circle/ellipse that won't encounter a body.
        /// </summary>
        static double MaxTrueAnomaly (Orbit orbit)
        {
            double e = orbit.eccentricity;
            double result = System.Math.PI;
            if (e >= 1.0)
                result = asymptoteFraction * System.Math.Acos (-1.0 / e);
            double soi = orbit.referenceBody.sphereOfInfluence;
            // The e > 0 guard avoids dividing by zero. An infinite sphere of influence never
            // limits the path.
            if (e > 0.0 && !double.IsInfinity (soi)) {
                // Solves r = p / (1 + e cos ν) for r = soi. If cos ≤ -1, the orbit never reaches
                // the sphere of influence. If cos > 1, it is clamped so the result is 0.
                double cos = (orbit.semiLatusRectum / soi - 1.0) / e;
                if (cos > -1.0)
                    result = System.Math.Min (result, System.Math.Acos (System.Math.Min (1.0, cos)));
            }
            return result;
        }

        /// <summary />
        protected override IList<Vector3d> WorldPoints ()
        {
            var orbit = Orbit.InternalOrbit;
            double max = MaxTrueAnomaly (orbit);
            double start, end;
            if (WholeOrbit) {
                start = -max;
                end = max;
            } else {
                start = startTrueAnomaly;
                end = endTrueAnomaly;
                if (max >= System.Math.PI) {
                    // Closed orbit - wrap end into the interval [start, start + 2π)
                    double twoPi = 2.0 * System.Math.PI;
                    // For example, start = 3 and end = -3 gives end ≈ 3.283, so the segment runs
                    // forwards through π.
                    end = start + ((end - start) % twoPi + twoPi) % twoPi;
                    // Equal start and end draw one full turn instead of nothing.
                    if (end <= start)
                        end += twoPi;
                } else {
                    // On an open orbit both ends are clamped to [-max, max], and end is never less
                    // than start.
                    start = System.Math.Max (-max, System.Math.Min (max, start));
                    end = System.Math.Max (start, System.Math.Min (max, end));
                }
            }
            // A whole closed orbit ends where it starts, so the final point is left out
            bool closed = WholeOrbit && max >= System.Math.PI;
            // Uses 256 segments per full turn and never fewer than 8. A span of π gives 128
            // segments.
            int segments = System.Math.Max (minSegments,
                (int)System.Math.Ceiling (segmentsPerTurn * (end - start) / (2.0 * System.Math.PI)));
            int lastIndex = closed ? segments - 1 : segments;
            var points = new List<Vector3d> (lastIndex + 1);
            for (int i = 0; i <= lastIndex; i++)
                points.Add (orbit.getPositionFromTrueAnomaly (start + (end - start) * i / segments));
            return points;
        }

        /// <summary>
        /// The orbit being drawn.
        /// </summary>
        [KRPCProperty]
        public KRPC.SpaceCenter.Services.Orbit Orbit { get; set; }

        /// <summary>
        /// Whether a whole orbit should be drawn.
        /// If true, <see cref="StartTrueAnomaly"/> and <see cref="EndTrueAnomaly"/> are ignored.
        /// If set to false, <see cref="StartTrueAnomaly"/> and <see cref="EndTrueAnomaly"/> determine what part
        /// of the orbit is drawn.
        /// </summary>
        [KRPCProperty]
        public bool WholeOrbit { get; set; }

        /// <summary>
        /// The true anomaly, in radians, of the start of the segment of the orbit to draw.
        /// </summary>
        [KRPCProperty]
        public double StartTrueAnomaly {
            get { return startTrueAnomaly; }
            set {
                // Setting either anomaly switches the path to a partial orbit.
                startTrueAnomaly = value;
                WholeOrbit = false;
            }
        }

        /// <summary>
        /// The true anomaly, in radians, of the end of the segment of the orbit to draw.
        /// </summary>
        [KRPCProperty]
        public double EndTrueAnomaly {
            get { return endTrueAnomaly; }
            set {
                endTrueAnomaly = value;
                WholeOrbit = false;
            }
        }
    }
}
