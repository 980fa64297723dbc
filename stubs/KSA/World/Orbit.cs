// Stands in for the game's two-body orbits: Kepler orbits from elements or state vectors, and the
// patched-conic trajectory of a vehicle.
using System;
using System.Collections.Generic;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// Elements of an orbit, angles in radians: time at periapsis, parent mass, periapsis radius,
    /// eccentricity, inclination, longitude of the ascending node, argument of periapsis.
    /// </summary>
    public readonly struct OrbitData
    {
        public UniverseTime TimeAtPeriapsis { get; }
        public double ParentMass { get; }
        public double Periapsis { get; }
        public double Eccentricity { get; }
        public double Inclination { get; }
        public double LongitudeOfAscendingNode { get; }
        public double ArgumentOfPeriapsis { get; }

        public OrbitData (UniverseTime timeAtPeriapsis, double parentMass, double periapsis, double eccentricity,
            double inclination, double longitudeOfAscendingNode, double argumentOfPeriapsis)
        {
            TimeAtPeriapsis = timeAtPeriapsis;
            ParentMass = parentMass;
            Periapsis = periapsis;
            Eccentricity = eccentricity;
            Inclination = inclination;
            LongitudeOfAscendingNode = longitudeOfAscendingNode;
            ArgumentOfPeriapsis = argumentOfPeriapsis;
        }
    }

    /// <summary>
    /// Position and velocity relative to the parent, in its inertial axes (CCI), at a time.
    /// </summary>
    public readonly struct StateVectors
    {
        public double3 PositionCci { get; }
        public double3 VelocityCci { get; }
        public UniverseTime StateTime { get; }
        public TrueAnomaly TrueAnomaly { get; }

        public StateVectors (double3 positionCci, double3 velocityCci, UniverseTime stateTime, TrueAnomaly trueAnomaly)
        {
            PositionCci = positionCci;
            VelocityCci = velocityCci;
            StateTime = stateTime;
            TrueAnomaly = trueAnomaly;
        }
    }

    /// <summary>
    /// A Kepler orbit around a parent body. Elliptical (0 ≤ e &lt; 1) or hyperbolic (e &gt; 1, with
    /// a negative semi-major axis).
    /// </summary>
    public sealed class Orbit
    {
        public const double G = 6.6743e-11;

        readonly OrbitData data;

        Orbit (IParentBody parent, OrbitData data, byte4 lineColor)
        {
            Parent = parent;
            this.data = data;
            OrbitLineColor = lineColor;
        }

        public static Orbit Create (IParentBody parent, OrbitData data, byte4 lineColor, object owner = null, double maxRadius = double.NaN) =>
            new (parent, data, lineColor);

        public IParentBody Parent { get; }
        public byte4 OrbitLineColor { get; }

        public double Mu => G * data.ParentMass;
        public double Eccentricity => data.Eccentricity;
        public double Periapsis => data.Periapsis;
        public double Inclination => data.Inclination;
        public double LongitudeOfAscendingNode => data.LongitudeOfAscendingNode;
        public double ArgumentOfPeriapsis => data.ArgumentOfPeriapsis;
        UniverseTime TimeAtPeriapsis => data.TimeAtPeriapsis;

        public double SemiMajorAxis => Periapsis / (1 - Eccentricity);
        public double Apoapsis => Eccentricity < 1 ? SemiMajorAxis * (1 + Eccentricity) : double.PositiveInfinity;
        public double PeriapsisAltitude => Periapsis - Parent.MeanRadius;
        public double ApoapsisAltitude => Apoapsis - Parent.MeanRadius;
        public double SemiMinorAxis => SemiMajorAxis * Math.Sqrt (1 - Eccentricity * Eccentricity);
        public double SemiLatusRectum () => Periapsis * (1 + Eccentricity);
        public double GetMeanMotion () => Math.Sqrt (Mu / Math.Pow (Math.Abs (SemiMajorAxis), 3));
        public double Period => Eccentricity < 1 ? 2 * Math.PI / GetMeanMotion () : double.PositiveInfinity;

        /// <summary>
        /// State vectors at the current game time.
        /// </summary>
        public StateVectors StateVectors => GetStateVectorsAt (Universe.GetElapsedTime ());

        public StateVectors GetStateVectorsAt (UniverseTime time)
        {
            double e = Eccentricity;
            double meanAnomaly = GetMeanMotion () * (time - TimeAtPeriapsis).Seconds ();
            double nu;
            if (e < 1) {
                double m = Math.IEEERemainder (meanAnomaly, 2 * Math.PI);
                double E = e < 0.8 ? m : Math.PI * Math.Sign (m);
                for (int i = 0; i < 50; i++) {
                    double step = (E - e * Math.Sin (E) - m) / (1 - e * Math.Cos (E));
                    E -= step;
                    if (Math.Abs (step) < 1e-14)
                        break;
                }
                nu = 2 * Math.Atan2 (Math.Sqrt (1 + e) * Math.Sin (E / 2), Math.Sqrt (1 - e) * Math.Cos (E / 2));
            } else {
                double H = Math.Asinh (meanAnomaly / e);
                for (int i = 0; i < 100; i++) {
                    double step = (e * Math.Sinh (H) - H - meanAnomaly) / (e * Math.Cosh (H) - 1);
                    H -= step;
                    if (Math.Abs (step) < 1e-14)
                        break;
                }
                nu = 2 * Math.Atan (Math.Sqrt ((e + 1) / (e - 1)) * Math.Tanh (H / 2));
            }
            return AtTrueAnomaly (nu, time);
        }

        StateVectors AtTrueAnomaly (double nu, UniverseTime time)
        {
            double p = SemiLatusRectum ();
            double r = p / (1 + Eccentricity * Math.Cos (nu));
            double speed = Math.Sqrt (Mu / p);
            Axes (out var P, out var Q);
            var position = P * (r * Math.Cos (nu)) + Q * (r * Math.Sin (nu));
            var velocity = P * (-speed * Math.Sin (nu)) + Q * (speed * (Eccentricity + Math.Cos (nu)));
            return new StateVectors (position, velocity, time, new TrueAnomaly (nu));
        }

        /// <summary>
        /// Unit vectors towards the periapsis (P) and 90° ahead of it in the orbit plane (Q).
        /// </summary>
        void Axes (out double3 P, out double3 Q)
        {
            double cO = Math.Cos (LongitudeOfAscendingNode), sO = Math.Sin (LongitudeOfAscendingNode);
            double cw = Math.Cos (ArgumentOfPeriapsis), sw = Math.Sin (ArgumentOfPeriapsis);
            double ci = Math.Cos (Inclination), si = Math.Sin (Inclination);
            P = new double3 (cO * cw - sO * sw * ci, sO * cw + cO * sw * ci, sw * si);
            Q = new double3 (-cO * sw - sO * cw * ci, -sO * sw + cO * cw * ci, cw * si);
        }

        double3 Normal => double3.Cross (AxisP, AxisQ);
        double3 AxisP { get { Axes (out var p, out _); return p; } }
        double3 AxisQ { get { Axes (out _, out var q); return q; } }

        public double3 GetVelocityCciAt (UniverseTime time) => GetStateVectorsAt (time).VelocityCci;

        public StateVectors GetPointAt (UniverseTime time) => GetStateVectorsAt (time);

        /// <summary>
        /// Mean anomaly, in radians, of a true anomaly (hyperbolic mean anomaly when e &gt; 1).
        /// </summary>
        double MeanAnomalyOf (double nu)
        {
            double e = Eccentricity;
            if (e < 1) {
                double E = EccentricAnomalyOf (nu);
                return E - e * Math.Sin (E);
            }
            double H = EccentricAnomalyOf (nu);
            return e * Math.Sinh (H) - H;
        }

        double EccentricAnomalyOf (double nu)
        {
            double e = Eccentricity;
            if (e < 1)
                return 2 * Math.Atan2 (Math.Sqrt (1 - e) * Math.Sin (nu / 2), Math.Sqrt (1 + e) * Math.Cos (nu / 2));
            return 2 * Math.Atanh (Math.Sqrt ((e - 1) / (e + 1)) * Math.Tan (nu / 2));
        }

        public AngleValue GetMeanAnomaly (TrueAnomaly trueAnomaly) => AngleValue.FromRadians (MeanAnomalyOf (trueAnomaly.Radians));

        public AngleValue GetEccentricAnomaly (TrueAnomaly trueAnomaly) => AngleValue.FromRadians (EccentricAnomalyOf (trueAnomaly.Radians));

        /// <summary>
        /// The time at which the orbit reaches a true anomaly: with future set, the first time at or
        /// after now; otherwise the one in the revolution that contains now. Null if never reached.
        /// </summary>
        public UniverseTime? TimeOfTrueAnomaly (TrueAnomaly trueAnomaly, UniverseTime now, bool future)
        {
            double nu = trueAnomaly.Radians;
            if (Eccentricity >= 1 && Math.Cos (nu) <= -1 / Eccentricity)
                return null;
            double seconds = TimeAtPeriapsis.Seconds () + MeanAnomalyOf (nu) / GetMeanMotion ();
            if (Eccentricity < 1) {
                double period = Period;
                seconds += Math.Floor ((now.Seconds () - seconds) / period) * period;
                if (future && seconds < now.Seconds ())
                    seconds += period;
            } else if (future && seconds < now.Seconds ())
                return null;
            return new UniverseTime (seconds);
        }

        public UniverseTime? GetNextPeriapsisTime (UniverseTime now) => TimeOfTrueAnomaly (new TrueAnomaly (0), now, true);

        public UniverseTime? GetNextApoapsisTime (UniverseTime now) =>
            Eccentricity < 1 ? TimeOfTrueAnomaly (new TrueAnomaly (Math.PI), now, true) : null;

        /// <summary>
        /// Angle between the two orbit planes, in radians.
        /// </summary>
        public UnitValue GetRelativeInclination (Orbit other) =>
            new (Math.Acos (Math.Clamp (double3.Dot (Normal, other.Normal), -1, 1)));

        /// <summary>
        /// True anomaly of the point where this orbit rises through the other's plane.
        /// </summary>
        public AngleValue GetAscendingNode (Orbit other)
        {
            var node = double3.Cross (other.Normal, Normal);
            double nu = Math.Atan2 (double3.Dot (node, AxisQ), double3.Dot (node, AxisP));
            return new AngleValue ((nu * (180 / Math.PI) + 360) % 360);
        }

        public AngleValue GetDescendingNode (Orbit other) => new ((GetAscendingNode (other).Degrees + 180) % 360);

        /// <summary>
        /// The orbit through a position and velocity relative to the parent, in its inertial axes.
        /// </summary>
        public static Orbit CreateFromStateCci (IParentBody parent, UniverseTime time, double3 positionCci, double3 velocityCci, byte4 lineColor)
        {
            double mu = parent.Mu;
            var h = double3.Cross (positionCci, velocityCci);
            var hHat = h.Normalized ();
            double r = positionCci.Length ();
            double inclination = Math.Acos (Math.Clamp (hHat.Z, -1, 1));
            var node = new double3 (-h.Y, h.X, 0);
            double lan = 0;
            var nodeHat = double3.UnitX;
            if (node.Length () > 1e-9 * h.Length ()) {
                lan = Math.Atan2 (node.Y, node.X);
                nodeHat = node.Normalized ();
            }
            var eVector = ((velocityCci.LengthSquared () - mu / r) * positionCci - double3.Dot (positionCci, velocityCci) * velocityCci) / mu;
            double e = eVector.Length ();
            double argumentOfLatitude = AngleIn (nodeHat, positionCci, hHat);
            double argumentOfPeriapsis = e > 1e-9 ? AngleIn (nodeHat, eVector, hHat) : 0;
            if (e <= 1e-9)
                e = 0;
            double p = h.LengthSquared () / mu;
            var orbit = new Orbit (parent, new OrbitData (time, parent.Mass, p / (1 + e), e, inclination, lan, argumentOfPeriapsis), lineColor);
            double nu = argumentOfLatitude - argumentOfPeriapsis;
            double sinceperiapsis = orbit.MeanAnomalyOf (nu) / orbit.GetMeanMotion ();
            return new Orbit (parent, new OrbitData (time + (-sinceperiapsis), parent.Mass, p / (1 + e), e, inclination, lan, argumentOfPeriapsis), lineColor);
        }

        static double AngleIn (double3 from, double3 to, double3 normal) =>
            Math.Atan2 (double3.Dot (double3.Cross (from, to), normal), double3.Dot (from, to));
    }

    public enum PatchTransition
    {
        None,
        Encounter,
        Escape,
        Impact,
        Burn
    }

    /// <summary>
    /// The closest approach to a target along a patch.
    /// </summary>
    public readonly struct Encounter
    {
        public UniverseTime GameTime { get; }
        public double ClosestDistance { get; }

        public Encounter (UniverseTime gameTime, double closestDistance)
        {
            GameTime = gameTime;
            ClosestDistance = closestDistance;
        }
    }

    /// <summary>
    /// One conic of a trajectory, between a start and an end time, ended by a transition.
    /// </summary>
    public sealed class PatchedConic
    {
        public PatchedConic (Orbit orbit, UniverseTime startTime, UniverseTime endTime, PatchTransition endTransition)
        {
            Orbit = orbit;
            StartTime = startTime;
            EndTime = endTime;
            EndTransition = endTransition;
        }

        public Orbit Orbit { get; }
        public UniverseTime StartTime { get; }
        public UniverseTime EndTime { get; }
        public PatchTransition EndTransition { get; }

        /// <summary>
        /// The closest approach to a target orbiting the same body, within this patch (at most one
        /// revolution of the longer of the two orbits); null for a target around another body.
        /// </summary>
        public Encounter? TryFindClosestApproach (IOrbiter target)
        {
            var other = target?.Orbit;
            if (other == null || other.Parent != Orbit.Parent)
                return null;
            double start = StartTime.Seconds ();
            double span = Math.Max (Orbit.Period, other.Period);
            if (!double.IsFinite (span))
                span = 10 * 2 * Math.PI / Math.Max (Orbit.GetMeanMotion (), other.GetMeanMotion ());
            double end = Math.Min (EndTime.Seconds (), start + span);
            double Distance (double t) =>
                (Orbit.GetStateVectorsAt (new UniverseTime (t)).PositionCci - other.GetStateVectorsAt (new UniverseTime (t)).PositionCci).Length ();
            const int samples = 720;
            double step = (end - start) / samples;
            double best = start;
            for (int i = 1; i <= samples; i++)
                if (Distance (start + i * step) < Distance (best))
                    best = start + i * step;
            double lo = Math.Max (start, best - step), hi = Math.Min (end, best + step);
            for (int i = 0; i < 60; i++) {
                double a = lo + (hi - lo) / 3, b = hi - (hi - lo) / 3;
                if (Distance (a) < Distance (b))
                    hi = b;
                else
                    lo = a;
            }
            double time = (lo + hi) / 2;
            return new Encounter (new UniverseTime (time), Distance (time));
        }

        /// <summary>
        /// The trajectory from a time: the orbit until it hits the surface, leaves the parent's
        /// sphere of influence or enters a child's, then the next orbit, up to a few patches.
        /// </summary>
        public static List<PatchedConic> Propagate (Orbit orbit, UniverseTime from)
        {
            var patches = new List<PatchedConic> ();
            for (int n = 0; n < 3 && orbit != null; n++) {
                var patch = NextTransition (orbit, from, out var child);
                patches.Add (patch);
                if (patch.EndTransition == PatchTransition.Escape && patch.Orbit.Parent is IOrbiter parentOrbiter) {
                    var state = orbit.GetStateVectorsAt (patch.EndTime);
                    var parentState = parentOrbiter.Orbit.GetStateVectorsAt (patch.EndTime);
                    var rotation = patch.Orbit.Parent.GetCci2Cce ();
                    var grandParent = parentOrbiter.Orbit.Parent;
                    var toCci = QuaternionEx.Inverse (grandParent.GetCci2Cce ());
                    var position = parentState.PositionCci + (state.PositionCci.Transform (rotation)).Transform (toCci);
                    var velocity = parentState.VelocityCci + (state.VelocityCci.Transform (rotation)).Transform (toCci);
                    orbit = Orbit.CreateFromStateCci (grandParent, patch.EndTime, position, velocity, orbit.OrbitLineColor);
                } else if (patch.EndTransition == PatchTransition.Encounter && child != null) {
                    var state = orbit.GetStateVectorsAt (patch.EndTime);
                    var childState = child.Orbit.GetStateVectorsAt (patch.EndTime);
                    var toCci = QuaternionEx.Inverse (((IParentBody)child).GetCci2Cce ());
                    var rotation = orbit.Parent.GetCci2Cce ();
                    var position = (state.PositionCci - childState.PositionCci).Transform (rotation).Transform (toCci);
                    var velocity = (state.VelocityCci - childState.VelocityCci).Transform (rotation).Transform (toCci);
                    orbit = Orbit.CreateFromStateCci ((IParentBody)child, patch.EndTime, position, velocity, orbit.OrbitLineColor);
                } else
                    break;
                from = patch.EndTime;
            }
            return patches;
        }

        static PatchedConic NextTransition (Orbit orbit, UniverseTime from, out IOrbiter child)
        {
            child = null;
            var parent = orbit.Parent;
            double e = orbit.Eccentricity, p = orbit.SemiLatusRectum ();
            var end = UniverseTime.EndOfTime;
            var transition = PatchTransition.None;
            if (orbit.Periapsis < parent.MeanRadius && e > 0) {
                double nu = -Math.Acos (Math.Clamp ((p / parent.MeanRadius - 1) / e, -1, 1));
                var time = orbit.TimeOfTrueAnomaly (new TrueAnomaly (nu), from, true);
                if (time.HasValue) {
                    end = time.Value;
                    transition = PatchTransition.Impact;
                }
            }
            double soi = parent.SphereOfInfluence;
            if (double.IsFinite (soi) && orbit.Apoapsis > soi && e > 0) {
                double nu = Math.Acos (Math.Clamp ((p / soi - 1) / e, -1, 1));
                var time = orbit.TimeOfTrueAnomaly (new TrueAnomaly (nu), from, true);
                if (time.HasValue && time.Value < end) {
                    end = time.Value;
                    transition = PatchTransition.Escape;
                }
            }
            // Entering the sphere of influence of a body that orbits the same parent, sampled
            // over one revolution (or until the end found above).
            double start = from.Seconds ();
            double stop = Math.Min (end.Seconds (), start + (double.IsFinite (orbit.Period) ? orbit.Period : 30 * 86400));
            foreach (var body in parent.Children) {
                if (body is not IParentBody candidate || body is not IOrbiter orbiter || orbiter.Orbit == null)
                    continue;
                const int samples = 2000;
                double step = (stop - start) / samples;
                for (int i = 1; i <= samples; i++) {
                    var t = new UniverseTime (start + i * step);
                    var offset = orbit.GetStateVectorsAt (t).PositionCci - orbiter.Orbit.GetStateVectorsAt (t).PositionCci;
                    if (offset.Length () < candidate.SphereOfInfluence) {
                        if (t < end) {
                            end = t;
                            transition = PatchTransition.Encounter;
                            child = orbiter;
                        }
                        break;
                    }
                }
            }
            return new PatchedConic (orbit, from, end, transition);
        }
    }
}
