using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;
using System;
using System.Collections.Generic;
using System.Linq;
namespace KRPC.KSA.Services;

[KRPCClass(Service = "KSA")]
/// <summary>
/// Describes an orbit around a body. The orbit can be the current orbit of a
/// vehicle, a patch of its trajectory, or created from orbital elements from
/// the Control service.
/// </summary>
public class Orbit : Equatable<Orbit>, IGameObjectState
{
    /// <summary>
    /// Exactly one of vehicle, burn and fixedOrbit is set, chosen by the constructor. For a fixed
    /// orbit, patchIndex stays 0.
    /// </summary>
    private readonly global::KSA.Vehicle? vehicle;
    private readonly Burn? burn;
    private readonly int patchIndex;
    private readonly global::KSA.Orbit? fixedOrbit;
    /// <summary>
    /// created is set only for orbits made by a client. removed is set by the registry when such an
    /// orbit is dropped.
    /// </summary>
    private bool created;
    private bool removed;

    // The orbit of a vehicle; patchIndex 0 is its osculating orbit.
    internal Orbit (global::KSA.Vehicle vehicle, int patchIndex = 0)
    {
        this.vehicle = vehicle;
        this.patchIndex = patchIndex;
    }

    // A patch of a burn's predicted trajectory.
    internal Orbit (Burn burn, int patchIndex = 0)
    {
        this.burn = burn;
        this.patchIndex = patchIndex;
    }

    internal Orbit (global::KSA.Orbit orbit)
    {
        fixedOrbit = orbit;
    }

    /// <inheritdoc/>
    public override bool Equals (Orbit? other)
    {
        // Game objects are compared by reference, so two wrappers for the same vehicle and patch
        // are equal.
        return other is not null && ReferenceEquals (vehicle, other.vehicle) &&
            Equals (burn, other.burn) && patchIndex == other.patchIndex &&
            ReferenceEquals (fixedOrbit, other.fixedOrbit);
    }

    /// <inheritdoc/>
    public GameObjectState GameObjectState => State;

    /// <inheritdoc/>
    public override int GetHashCode () => HashCode.Combine (vehicle, burn, patchIndex, fixedOrbit);

    /// <summary>
    /// Only reached when fixedOrbit is null. Without a burn, vehicle is then set, which makes the
    /// null-forgiving operator hold.
    /// </summary>
    private FlightPlan Plan => burn is not null ? burn.FlightPlan : new Vehicle (vehicle!).InternalVehicle.FlightPlan;

    /// <summary>
    /// Only patch 0 of a vehicle reads the live orbit. Patch 0 of a burn still comes from the
    /// flight plan.
    /// </summary>
    private bool IsCurrent => vehicle is not null && patchIndex == 0;

    private PatchedConic? Patch
    {
        get
        {
            if (fixedOrbit is not null)
                return null;
            var patches = Plan.Patches;
            // The plan can have fewer patches than when this object was made, so an index past the
            // end gives null instead of throwing.
            return patchIndex < patches.Count ? patches[patchIndex] : null;
        }
    }

    // The osculating orbit this object describes.
    private global::KSA.Orbit InternalOrbit
    {
        get
        {
            if (fixedOrbit is not null)
                return fixedOrbit;
            if (IsCurrent)
                return new Vehicle (vehicle!).InternalVehicle.Orbit;
            return Patch?.Orbit ?? throw new InvalidOperationException ("The trajectory does not reach the orbit");
        }
    }

    private GameObjectState State
    {
        get
        {
            // Checked first, so a forgotten client orbit reports removed even while its body still
            // exists.
            if (removed)
                return GameObjectState.Removed;
            // A fixed orbit lives as long as its parent body.
            if (fixedOrbit is not null)
                return Vehicles.StateOf (fixedOrbit.Parent);
            if (burn is not null)
                return burn.GameObjectState;
            return Vehicles.StateOf (vehicle!);
        }
    }

    private static UniverseTime Now => Universe.GetElapsedTime ();

    /// <summary>
    /// For example, 180 degrees gives π.
    /// </summary>
    private static double Radians (double degrees) => degrees * (Math.PI / 180.0);

    /// <summary>
    /// Creates an orbit from orbital elements around a body. Remove it with
    /// <see cref="Remove()"/>.
    /// </summary>
    /// <param name="body">Body to orbit.</param>
    /// <param name="semiMajorAxis">Semi major axis, in m.</param>
    /// <param name="eccentricity">Eccentricity.</param>
    /// <param name="inclination">Inclination, in radians.</param>
    /// <param name="longitudeOfAscendingNode">Longitude of the ascending node, in radians.</param>
    /// <param name="argumentOfPeriapsis">Argument of periapsis, in radians.</param>
    /// <param name="meanAnomalyAtEpoch">Mean anomaly at the given epoch, in radians.</param>
    /// <param name="epoch">Universal time at which the mean anomaly applies.</param>
    [KRPCMethod]
    public static Orbit CreateFromElements (Body body, double semiMajorAxis, double eccentricity,
        double inclination, double longitudeOfAscendingNode, double argumentOfPeriapsis,
        double meanAnomalyAtEpoch, double epoch)
    {
        if (body is null)
            throw new ArgumentNullException (nameof (body));
        return Created (FromElements (body.InternalBody, semiMajorAxis, eccentricity, inclination,
            longitudeOfAscendingNode, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch, default));
    }

    /// <summary>
    /// Creates an orbit from a position and velocity around a body, both given
    /// in the given reference frame. Remove it with <see cref="Remove()"/>.
    /// </summary>
    /// <param name="body">Body to orbit.</param>
    /// <param name="position">Position, in m.</param>
    /// <param name="velocity">Velocity, in m/s.</param>
    /// <param name="ut">Universal time at which the position and velocity apply.</param>
    /// <param name="referenceFrame">Reference frame of the position and velocity.</param>
    [KRPCMethod]
    public static Orbit CreateFromPositionAndVelocity (Body body, Tuple<double, double, double> position,
        Tuple<double, double, double> velocity, double ut, ReferenceFrame referenceFrame)
    {
        if (body is null)
            throw new ArgumentNullException (nameof (body));
        if (referenceFrame is null)
            throw new ArgumentNullException (nameof (referenceFrame));
        if (!double.IsFinite (ut))
            throw new ArgumentException ("The time is not a finite number");
        var parent = body.InternalBody;
        var positionEcl = referenceFrame.PositionToEcl (position.ToVector ());
        // The velocity conversion is given the position, which it may need for a moving frame.
        var velocityEcl = referenceFrame.VelocityToEcl (positionEcl, velocity.ToVector ());
        // Offsets from the body are taken in ecliptic axes first, then rotated into the
        // body-centred inertial axes by inverting its CCI-to-CCE rotation.
        var eclToCci = parent.GetCci2Cce ().Inverse ();
        var positionCci = (positionEcl - parent.GetPositionEcl ()).Transform (eclToCci);
        var velocityCci = (velocityEcl - parent.GetVelocityEcl ()).Transform (eclToCci);
        // A length squared under 1 means under 1 m from the centre.
        if (positionCci.LengthSquared () < 1)
            throw new ArgumentException ("The position is at the center of the body");
        var orbit = global::KSA.Orbit.CreateFromStateCci (parent, new UniverseTime (ut), positionCci, velocityCci, default);
        // Non-finite elements from these state vectors are rejected rather than handed back as an
        // orbit.
        if (!double.IsFinite (orbit.SemiMajorAxis) || !double.IsFinite (orbit.Eccentricity))
            throw new ArgumentException ("The position and velocity do not describe an orbit");
        return Created (orbit);
    }

    internal static global::KSA.Orbit FromElements (IParentBody parent, double semiMajorAxis, double eccentricity,
        double inclination, double longitudeOfAscendingNode, double argumentOfPeriapsis,
        double meanAnomalyAtEpoch, double epoch, byte4 lineColor)
    {
        if (!double.IsFinite (semiMajorAxis) || !double.IsFinite (eccentricity) ||
            !double.IsFinite (inclination) || !double.IsFinite (longitudeOfAscendingNode) ||
            !double.IsFinite (argumentOfPeriapsis) || !double.IsFinite (meanAnomalyAtEpoch) ||
            !double.IsFinite (epoch))
            throw new ArgumentException ("The orbital elements are not finite numbers");
        // Elliptical includes circular (e = 0) but needs a > 0. Hyperbolic accepts either sign of
        // a. Parabolic e = 1 is rejected.
        bool elliptical = eccentricity is >= 0 and < 1 && semiMajorAxis > 0;
        bool hyperbolic = eccentricity > 1 && semiMajorAxis != 0;
        if (!elliptical && !hyperbolic)
            throw new ArgumentException ("The orbit is not elliptical or hyperbolic");
        // The absolute value makes the sign of a irrelevant. a = 8000, e = 0.25 gives 6000. a =
        // -7000 or 7000 with e = 2 both give 7000.
        double periapsis = Math.Abs (semiMajorAxis * (1 - eccentricity));
        UniverseTime now = Universe.GetElapsedTime ();
        // Time of the periapsis passage which gives the requested mean anomaly
        // at the epoch.
        double meanMotion = Create (now).GetMeanMotion ();
        // This is epoch − M/n, expressed as an offset from now. With epoch 1000 s, M = π/2 and n =
        // 0.001 rad/s, periapsis is at −570.8 s.
        return Create (now + (epoch - now.Seconds () - meanAnomalyAtEpoch / meanMotion));

        global::KSA.Orbit Create (UniverseTime timeAtPeriapsis)
        {
            return global::KSA.Orbit.Create (parent, new OrbitData (
                timeAtPeriapsis, parent.Mass, periapsis, eccentricity, inclination,
                longitudeOfAscendingNode, argumentOfPeriapsis),
                lineColor, null, double.NaN);
        }
    }

    /// <summary>
    /// Dropping an orbit from the registry marks it removed, so clients still holding it see the
    /// Removed state.
    /// </summary>
    private static readonly ClientObjects<Orbit> createdOrbits = new (orbit => orbit.removed = true);

    private static Orbit Created (global::KSA.Orbit orbit)
    {
        // Only orbits made here get created set, which is what Remove checks.
        return createdOrbits.Add (new Orbit (orbit) { created = true });
    }

    /// <summary>
    /// Forgets an orbit created by a client.
    /// </summary>
    [KRPCMethod]
    public void Remove ()
    {
        if (!created)
            throw new InvalidOperationException ("The orbit was not created by a client");
        createdOrbits.Remove (this);
    }

    /// <summary>
    /// Body about which this orbit is flying.
    /// </summary>
    [KRPCProperty]
    public Body Body => new (InternalOrbit.Parent);

    /// <summary>
    /// Apoapsis, in m.
    /// </summary>
    [KRPCProperty]
    public double Apoapsis => InternalOrbit.Apoapsis;

    /// <summary>
    /// Periapsis, in m.
    /// </summary>
    [KRPCProperty]
    public double Periapsis => InternalOrbit.Periapsis;

    /// <summary>
    /// Apoapsis, in m, above the surface of the body.
    /// </summary>
    [KRPCProperty]
    public double ApoapsisAltitude => InternalOrbit.ApoapsisAltitude;

    /// <summary>
    /// Periapsis, in m, above the surface of the body.
    /// </summary>
    [KRPCProperty]
    public double PeriapsisAltitude => InternalOrbit.PeriapsisAltitude;

    /// <summary>
    /// Semi major axis, in m.
    /// </summary>
    [KRPCProperty]
    public double SemiMajorAxis => InternalOrbit.SemiMajorAxis;

    /// <summary>
    /// Semi minor axis, in m; not-a-number for a hyperbolic orbit.
    /// </summary>
    [KRPCProperty]
    public double SemiMinorAxis => InternalOrbit is var orbit && orbit.Eccentricity < 1 ?
        orbit.SemiMinorAxis : double.NaN;

    /// <summary>
    /// Mean motion, in radians per second.
    /// </summary>
    [KRPCProperty]
    public double MeanMotion => InternalOrbit.GetMeanMotion ();

    /// <summary>
    /// Specific orbital energy, in J/kg.
    /// </summary>
    [KRPCProperty]
    public double SpecificEnergy
    {
        get
        {
            var orbit = InternalOrbit;
            // ε = −μ/(2a). For μ = 3.986e14 and a = 7e6 m, ε ≈ −2.85e7 J/kg. A negative a gives a
            // positive energy.
            return -orbit.Mu / (2 * orbit.SemiMajorAxis);
        }
    }

    /// <summary>
    /// Orbital speed, in m/s.
    /// </summary>
    [KRPCProperty]
    public double Speed => InternalOrbit.GetVelocityCciAt (Now).Length ();

    /// <summary>
    /// Orbital radius, in m.
    /// </summary>
    [KRPCProperty]
    public double Radius => RadiusAt (Universe.GetElapsedSeconds ());

    /// <summary>
    /// Orbital period, in s.
    /// </summary>
    [KRPCProperty]
    public double Period => InternalOrbit.Period;

    /// <summary>
    /// Time until the apoapsis, in s; not-a-number for a hyperbolic orbit.
    /// </summary>
    [KRPCProperty]
    public double TimeToApoapsis
    {
        get
        {
            var orbit = InternalOrbit;
            // There is no apoapsis at e ≥ 1, including exactly 1.
            if (orbit.Eccentricity >= 1)
                return double.NaN;
            var time = orbit.GetNextApoapsisTime (Now);
            return time.HasValue ? (time.Value - Now).Seconds () : double.NaN;
        }
    }

    /// <summary>
    /// Time until the periapsis, in s; not-a-number if there is none.
    /// </summary>
    [KRPCProperty]
    public double TimeToPeriapsis
    {
        get
        {
            var time = InternalOrbit.GetNextPeriapsisTime (Now);
            return time.HasValue ? (time.Value - Now).Seconds () : double.NaN;
        }
    }

    /// <summary>
    /// Eccentricity.
    /// </summary>
    [KRPCProperty]
    public double Eccentricity => InternalOrbit.Eccentricity;

    /// <summary>
    /// Inclination, in radians.
    /// </summary>
    [KRPCProperty]
    public double Inclination => InternalOrbit.Inclination;

    /// <summary>
    /// Longitude of the ascending node, in radians.
    /// </summary>
    [KRPCProperty]
    public double LongitudeOfAscendingNode => InternalOrbit.LongitudeOfAscendingNode;

    /// <summary>
    /// Argument of periapsis, in radians.
    /// </summary>
    [KRPCProperty]
    public double ArgumentOfPeriapsis => InternalOrbit.ArgumentOfPeriapsis;

    /// <summary>
    /// True anomaly at the time of the query, in radians.
    /// </summary>
    [KRPCProperty]
    public double TrueAnomaly => TrueAnomalyAtUT (Universe.GetElapsedSeconds ());

    /// <summary>
    /// Mean anomaly, in radians.
    /// </summary>
    [KRPCProperty]
    public double MeanAnomaly
    {
        get
        {
            var orbit = InternalOrbit;
            // The game works in degrees here. The mean anomaly is derived from the true anomaly at
            // the current time.
            return Radians (orbit.GetMeanAnomaly (orbit.GetStateVectorsAt (Now).TrueAnomaly).Degrees);
        }
    }

    /// <summary>
    /// Eccentric anomaly, in radians.
    /// </summary>
    [KRPCProperty]
    public double EccentricAnomaly
    {
        get
        {
            var orbit = InternalOrbit;
            return Radians (orbit.GetEccentricAnomaly (orbit.GetStateVectorsAt (Now).TrueAnomaly).Degrees);
        }
    }

    /// <summary>
    /// Semi latus rectum, in m.
    /// </summary>
    [KRPCProperty]
    public double SemiLatusRectum => InternalOrbit.SemiLatusRectum ();

    /// <summary>
    /// Specific angular momentum, in m²/s.
    /// </summary>
    [KRPCProperty]
    public double SpecificAngularMomentum
    {
        get
        {
            var orbit = InternalOrbit;
            return Math.Sqrt (orbit.Mu * orbit.SemiLatusRectum ());
        }
    }

    /// <summary>
    /// Orbital speed, in m/s, at a universal time.
    /// </summary>
    [KRPCMethod]
    public double SpeedAt (double ut) => InternalOrbit.GetVelocityCciAt (new UniverseTime (ut)).Length ();

    /// <summary>
    /// Mean anomaly, in radians, at a universal time.
    /// </summary>
    [KRPCMethod]
    public double MeanAnomalyAtUT (double ut)
    {
        var orbit = InternalOrbit;
        return Radians (orbit.GetMeanAnomaly (orbit.GetStateVectorsAt (new UniverseTime (ut)).TrueAnomaly).Degrees);
    }

    /// <summary>
    /// Eccentric anomaly, in radians, at a universal time.
    /// </summary>
    [KRPCMethod]
    public double EccentricAnomalyAtUT (double ut)
    {
        var orbit = InternalOrbit;
        return Radians (orbit.GetEccentricAnomaly (orbit.GetStateVectorsAt (new UniverseTime (ut)).TrueAnomaly).Degrees);
    }

    /// <summary>
    /// True anomaly, in radians, at a given orbital radius.
    /// </summary>
    [KRPCMethod]
    public double TrueAnomalyAtRadius (double radius)
    {
        if (!(radius > 0))
            throw new ArgumentException ("The radius is not positive");
        var orbit = InternalOrbit;
        double semiLatusRectum = orbit.SemiLatusRectum ();
        // Below this eccentricity, the orbit is handled as circular to avoid dividing by e.
        if (orbit.Eccentricity < 1e-9)
            // Circular orbits have the same radius at every anomaly.
            return Math.Abs (radius - semiLatusRectum) <= 1e-9 * semiLatusRectum ? 0 : double.NaN;
        // From r = p / (1 + e cos ν). For p = 9000, e = 0.5 and r = 6000, cos ν = 1, so ν = 0 at
        // periapsis. r = p gives π/2.
        double cosine = (semiLatusRectum / radius - 1) / orbit.Eccentricity;
        // Radii just outside the orbit's range still pass. The clamp then absorbs the rounding, so
        // a radius equal to periapsis gives 0 and not NaN from Acos.
        if (Math.Abs (cosine) > 1 + 1e-9)
            return double.NaN;
        // Acos returns the outbound value in [0, π]. The inbound crossing is its negative.
        return Math.Acos (Math.Clamp (cosine, -1, 1));
    }

    /// <summary>
    /// True anomaly, in radians, at a universal time.
    /// </summary>
    [KRPCMethod]
    public double TrueAnomalyAtUT (double ut)
    {
        var orbit = InternalOrbit;
        var vectors = orbit.GetStateVectorsAt (new UniverseTime (ut));
        return Radians (vectors.TrueAnomaly.Degrees);
    }

    /// <summary>
    /// Universal time at which the true anomaly is reached, which is the
    /// nearest one in the future; not-a-number if it is never reached.
    /// </summary>
    [KRPCMethod]
    public double UTAtTrueAnomaly (double trueAnomaly)
    {
        var time = InternalOrbit.TimeOfTrueAnomaly (new TrueAnomaly (trueAnomaly), Now, true);
        return time.HasValue ? time.Value.Seconds () : double.NaN;
    }

    /// <summary>
    /// Orbital radius, in m, at a universal time.
    /// </summary>
    [KRPCMethod]
    public double RadiusAt (double ut)
    {
        var vectors = InternalOrbit.GetStateVectorsAt (new UniverseTime (ut));
        return vectors.PositionCci.Length ();
    }

    /// <summary>
    /// Position orbiting the body, at a universal time, in a given reference
    /// frame, in m.
    /// </summary>
    [KRPCMethod]
    public Tuple<double, double, double> PositionAt (double ut, ReferenceFrame referenceFrame)
    {
        var orbit = InternalOrbit;
        var positionCci = orbit.GetStateVectorsAt (new UniverseTime (ut)).PositionCci;
        // The body-relative position is rotated into ecliptic axes and offset by the body's
        // position before the frame conversion.
        double3 positionEcl = orbit.Parent.GetPositionEcl () + positionCci.Transform (orbit.Parent.GetCci2Cce ());
        return referenceFrame.PositionFromEcl (positionEcl).ToTuple ();
    }

    /// <summary>
    /// Velocity of the body in its orbit, at a universal time, in a given
    /// reference frame, in m/s.
    /// </summary>
    [KRPCMethod]
    public Tuple<double, double, double> VelocityAt (double ut, ReferenceFrame referenceFrame)
    {
        var orbit = InternalOrbit;
        var velocityCci = orbit.GetVelocityCciAt (new UniverseTime (ut));
        // The velocity is only rotated, not offset by the body's velocity, so it stays relative to
        // the body.
        return referenceFrame.DirectionFromEcl (velocityCci.Transform (orbit.Parent.GetCci2Cce ())).ToTuple ();
    }

    /// <summary>
    /// Relative inclination between the orbit and another orbit, in radians.
    /// Both orbits need to be around the same body.
    /// </summary>
    [KRPCMethod]
    public double RelativeInclination (Orbit orbit)
    {
        if (orbit is null)
            throw new ArgumentNullException (nameof (orbit));
        return InternalOrbit.GetRelativeInclination (orbit.InternalOrbit).Value ();
    }

    /// <summary>
    /// True anomaly, in radians, of the ascending node with another orbit.
    /// Both orbits need to be around the same body.
    /// </summary>
    [KRPCMethod]
    public double TrueAnomalyAtAN (Orbit orbit)
    {
        var other = OtherOrbit (orbit);
        return Radians (InternalOrbit.GetAscendingNode (other).Degrees);
    }

    /// <summary>
    /// True anomaly, in radians, of the descending node with another orbit.
    /// Both orbits need to be around the same body.
    /// </summary>
    [KRPCMethod]
    public double TrueAnomalyAtDN (Orbit orbit)
    {
        var other = OtherOrbit (orbit);
        return Radians (InternalOrbit.GetDescendingNode (other).Degrees);
    }

    private global::KSA.Orbit OtherOrbit (Orbit orbit)
    {
        if (orbit is null)
            throw new ArgumentNullException (nameof (orbit));
        var other = orbit.InternalOrbit;
        // Node anomalies need a shared parent, which is compared by reference.
        if (!ReferenceEquals (other.Parent, InternalOrbit.Parent))
            throw new ArgumentException ("The orbits are around different bodies");
        return other;
    }

    // The closest approach to the vehicle's target, if this orbit is the
    // current orbit of a vehicle.
    private Encounter? ClosestApproach
    {
        get
        {
            var patch = Patch;
            // Only a vehicle's current orbit has a target. Patches, burn trajectories and fixed
            // orbits give null.
            var target = IsCurrent ? new Vehicle (vehicle!).InternalVehicle.Target : null;
            if (patch is null || target is null)
                return null;
            return patch.TryFindClosestApproach (target);
        }
    }

    /// <summary>
    /// Time, in s, of the closest approach to the target of the current flight plan; not-a-number if there is none.
    /// </summary>
    [KRPCProperty]
    public double TimeOfClosestApproach => ClosestApproach?.GameTime.Seconds () ?? double.NaN;

    /// <summary>
    /// Distance, in m, at the closest approach to the target of the current flight plan; not-a-number if there is none.
    /// </summary>
    [KRPCProperty]
    public double DistanceAtClosestApproach => ClosestApproach?.ClosestDistance ?? double.NaN;

    /// <summary>
    /// Start of this trajectory patch in universal time, in s.
    /// </summary>
    [KRPCProperty]
    public double StartUT => Patch?.StartTime.Seconds () ?? double.NaN;

    /// <summary>
    /// End of this trajectory patch in universal time, in s; infinite if the patch does not end.
    /// </summary>
    [KRPCProperty]
    public double EndUT => Patch is { } patch && patch.EndTransition != PatchTransition.None && patch.EndTime < UniverseTime.EndOfTime ? patch.EndTime.Seconds () : double.PositiveInfinity;

    /// <summary>
    /// Event which ends this trajectory patch.
    /// </summary>
    [KRPCProperty]
    public OrbitTransition EndTransition => (Patch?.EndTransition) switch
    {
        PatchTransition.Encounter => OrbitTransition.Encounter,
        PatchTransition.Escape => OrbitTransition.Escape,
        PatchTransition.Impact => OrbitTransition.Impact,
        PatchTransition.Burn => OrbitTransition.Burn,
        _ => OrbitTransition.None,
    };

    /// <summary>
    /// Time, in s, remaining until the next sphere of influence change; not-a-number if the patch does not end in one.
    /// </summary>
    [KRPCProperty]
    public double TimeToSOIChange
    {
        get
        {
            var transition = EndTransition;
            if (transition != OrbitTransition.Encounter && transition != OrbitTransition.Escape)
                return double.NaN;
            // Measured from the current universe time.
            return EndUT - Universe.GetElapsedSeconds ();
        }
    }

    /// <summary>
    /// Next trajectory patch following a sphere of influence change, or null.
    /// </summary>
    [KRPCProperty (Nullable = true)]
    public Orbit? NextOrbit
    {
        get
        {
            var transition = EndTransition;
            if (transition != OrbitTransition.Encounter && transition != OrbitTransition.Escape)
                return null;
            // The following patch may not have been computed yet. Null is returned instead of an
            // Orbit whose patch is missing.
            if (patchIndex + 1 >= Plan.Patches.Count)
                return null;
            // The next patch keeps the same source, burn or vehicle.
            return burn is not null ? new Orbit (burn, patchIndex + 1) : new Orbit (vehicle!, patchIndex + 1);
        }
    }
}
