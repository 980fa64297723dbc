// Stand-in for the game's Orbit: a Kepler orbit about a reference body, given by its elements
// (angles in radians), from which it computes positions.
using System;

public class Orbit
{
    public double inclination;
    public double eccentricity;
    public double semiMajorAxis;
    public double LAN;
    public double argumentOfPeriapsis;
    public double meanAnomalyAtEpoch;
    public double epoch;
    public CelestialBody referenceBody;

    public Orbit (double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc;
        eccentricity = e;
        semiMajorAxis = sma;
        LAN = lan;
        argumentOfPeriapsis = argPe;
        meanAnomalyAtEpoch = mEp;
        epoch = t;
        referenceBody = body;
    }

    /// <summary>
    /// p = a (1 - e²), positive for ellipses and (with a negative a) hyperbolas.
    /// </summary>
    public double semiLatusRectum {
        get { return semiMajorAxis * (1.0 - eccentricity * eccentricity); }
    }

    /// <summary>
    /// The world-space position at the true anomaly: the reference body's position plus the
    /// position relative to it.
    /// </summary>
    public Vector3d getPositionFromTrueAnomaly (double tA)
    {
        return referenceBody.position + getRelativePositionFromTrueAnomaly (tA);
    }

    /// <summary>
    /// r = p / (1 + e cos ν) along the direction at ν from periapsis, in the orbit's plane, which
    /// the inclination, LAN and argument of periapsis turn from the reference plane (x, y; z
    /// north).
    /// </summary>
    public Vector3d getRelativePositionFromTrueAnomaly (double tA)
    {
        var r = semiLatusRectum / (1.0 + eccentricity * Math.Cos (tA));
        double cosO = Math.Cos (LAN), sinO = Math.Sin (LAN);
        double cosW = Math.Cos (argumentOfPeriapsis), sinW = Math.Sin (argumentOfPeriapsis);
        double cosI = Math.Cos (inclination), sinI = Math.Sin (inclination);
        var p = new Vector3d (cosO * cosW - sinO * sinW * cosI, sinO * cosW + cosO * sinW * cosI, sinW * sinI);
        var q = new Vector3d (-cosO * sinW - sinO * cosW * cosI, -sinO * sinW + cosO * cosW * cosI, cosW * sinI);
        return (r * Math.Cos (tA)) * p + (r * Math.Sin (tA)) * q;
    }

    /// <summary>
    /// The position relative to the reference body at the time, from the mean anomaly through
    /// Kepler's equation, for an elliptic orbit (the bodies' orbits).
    /// </summary>
    public Vector3d getRelativePositionAtUT (double UT)
    {
        var e = eccentricity;
        var meanMotion = Math.Sqrt (referenceBody.gravParameter / (semiMajorAxis * semiMajorAxis * semiMajorAxis));
        var meanAnomaly = meanAnomalyAtEpoch + meanMotion * (UT - epoch);
        var eccentricAnomaly = meanAnomaly;
        for (var i = 0; i < 50; i++) {
            var step = (eccentricAnomaly - e * Math.Sin (eccentricAnomaly) - meanAnomaly) / (1.0 - e * Math.Cos (eccentricAnomaly));
            eccentricAnomaly -= step;
            if (Math.Abs (step) < 1e-12)
                break;
        }
        var trueAnomaly = 2.0 * Math.Atan2 (Math.Sqrt (1.0 + e) * Math.Sin (eccentricAnomaly / 2.0), Math.Sqrt (1.0 - e) * Math.Cos (eccentricAnomaly / 2.0));
        return getRelativePositionFromTrueAnomaly (trueAnomaly);
    }
}
