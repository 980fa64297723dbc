// Stand-in for the game's CelestialBody, FlightGlobals and Planetarium: the bodies of the star
// system, the body the scene is at, and the game's clock. World space is centred on the body the
// scene is at (the game keeps its origin near the scene, so that single-precision view positions
// stay precise); a body's position follows its orbit and its rotation turns about the z axis, as
// the clock advances.
using System;
using System.Collections.Generic;

public class CelestialBody
{
    public string bodyName;
    public double gravParameter;
    public double rotationPeriod;
    public Orbit orbit;

    public CelestialBody (string name, double mu, double period, Orbit bodyOrbit)
    {
        bodyName = name;
        gravParameter = mu;
        rotationPeriod = period;
        orbit = bodyOrbit;
    }

    /// <summary>
    /// a (m / M)^(2/5) for a body in orbit; infinite for the star.
    /// </summary>
    public double sphereOfInfluence {
        get {
            if (orbit == null)
                return double.PositiveInfinity;
            return orbit.semiMajorAxis * Math.Pow (gravParameter / orbit.referenceBody.gravParameter, 0.4);
        }
    }

    /// <summary>
    /// World-space position of the centre.
    /// </summary>
    public Vector3d position {
        get {
            var origin = FlightGlobals.currentMainBody;
            return origin == null ? SystemPosition () : SystemPosition () - origin.SystemPosition ();
        }
    }

    /// <summary>
    /// Turned about the z axis by 2π per rotation period since time 0.
    /// </summary>
    public QuaternionD rotation {
        get {
            var angle = 2.0 * Math.PI * Planetarium.UniversalTime / rotationPeriod;
            return new QuaternionD (0.0, 0.0, Math.Sin (angle / 2.0), Math.Cos (angle / 2.0));
        }
    }

    /// <summary>
    /// Position relative to the star at the current time.
    /// </summary>
    Vector3d SystemPosition ()
    {
        if (orbit == null)
            return Vector3d.zero;
        return orbit.referenceBody.SystemPosition () + orbit.getRelativePositionAtUT (Planetarium.UniversalTime);
    }
}

public static class FlightGlobals
{
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody> ();

    /// <summary>
    /// The body the scene is at, the origin of world space.
    /// </summary>
    public static CelestialBody currentMainBody;
}

public static class Planetarium
{
    /// <summary>
    /// The game's clock, in seconds.
    /// </summary>
    public static double UniversalTime;
}
