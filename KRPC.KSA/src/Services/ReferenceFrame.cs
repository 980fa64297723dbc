/*
 * Models a frame as an origin, a rotation, a velocity and an angular velocity, each worked out in
 * ecliptic coordinates every time it is read. Body, vehicle and burn frames read live game
 * objects. Relative frames offset a parent frame, and Hybrid frames take each of the four
 * quantities from a separate frame, so chains of frames are evaluated recursively. The To/From Ecl
 * helpers use these four quantities to convert positions, directions, velocities, rotations and
 * angular velocities between this frame and the ecliptic. Equality and hashing cover every field,
 * and the game-object state follows whatever the frame depends on.
 */
using System;
using Brutal.Numerics;
using KSA;
using KRPC.Utils;
using KRPC.Service.Attributes;
using KRPC.KSA.Utils;

namespace KRPC.KSA.Services;

/// <summary>
/// Describes a position and orientation in space.
/// </summary>
[KRPCClass(Service = "KSA")]
public class ReferenceFrame : Equatable<ReferenceFrame>, IGameObjectState
{
    /// <summary>
    /// Selects the branch each computed property takes. The five body and vehicle kinds share the
    /// same origin and velocity and differ only in rotation and angular velocity.
    /// </summary>
    internal enum Kind
    {
        Body,
        BodyNonRotating,
        Vehicle,
        VehicleSurface,
        VehicleOrbital,
        Burn,
        Relative,
        Hybrid,
    }
    
    private readonly Kind kind;
    
    /// <summary>
    /// Set only by the body constructor. When it is non-null, the default switch arms treat the
    /// frame as body-based, and otherwise they fall back to vehicle.
    /// </summary>
    private readonly global::KSA.IParentBody? body = null;
    
    private readonly global::KSA.Vehicle? vehicle = null;

    private readonly Burn? burn = null;

    /// <summary>
    /// Used only by Relative frames. The four offsets below are expressed in this parent's
    /// coordinates.
    /// </summary>
    private readonly ReferenceFrame parent;

    private readonly double3 position;

    private readonly doubleQuat rotation;

    private readonly double3 velocity;

    private readonly double3 angularVelocity;

    /// <summary>
    /// Used only by Hybrid frames. None of the four is null when built through CreateHybrid,
    /// because missing frames are replaced by the position frame.
    /// </summary>
    private readonly ReferenceFrame positionFrame;

    private readonly ReferenceFrame rotationFrame;

    private readonly ReferenceFrame velocityFrame;

    private readonly ReferenceFrame angularVelocityFrame;

    internal ReferenceFrame(Kind kind, global::KSA.IParentBody body)
    {
        this.kind = kind;
        this.body = body;
    }

    internal ReferenceFrame(Kind kind, global::KSA.Vehicle vehicle)
    {
        this.kind = kind;
        this.vehicle = vehicle;
    }

    internal ReferenceFrame(Burn burn)
    {
        kind = Kind.Burn;
        this.burn = burn;
    }
    
    private ReferenceFrame(ReferenceFrame parent, double3 position, doubleQuat rotation, double3 velocity, double3 angularVelocity)
    {
        kind = Kind.Relative;
        this.parent = parent;
        this.position = position;
        this.rotation = rotation;
        this.velocity = velocity;
        this.angularVelocity = angularVelocity;
    }

    private ReferenceFrame(ReferenceFrame position, ReferenceFrame rotation, ReferenceFrame velocity, ReferenceFrame angularVelocity)
    {
        kind = Kind.Hybrid;
        positionFrame = position;
        rotationFrame = rotation;
        velocityFrame = velocity;
        angularVelocityFrame = angularVelocity;
    }
    
    /// <summary>
    /// Creates a reference frame relative to the given <paramref name="referenceFrame"/>.
    /// </summary>
    /// <param name="position">The origin of the new frame, in the given reference frame.</param>
    /// <param name="rotation">The rotation of the new frame, in the given reference frame.</param>
    /// <param name="velocity">The velocity of the new frame, in the given reference frame.</param>
    /// <param name="angularVelocity">The angular velocity of the new frame, in the given reference frame.</param>
    [KRPCMethod]
    public static ReferenceFrame CreateRelative(ReferenceFrame referenceFrame,
        [KRPCDefaultValue(typeof(VectorZero))] Tuple<double, double, double> position,
        [KRPCDefaultValue(typeof(QuaternionIdentity))] Tuple<double, double, double, double> rotation,
        [KRPCDefaultValue(typeof(VectorZero))] Tuple<double, double, double> velocity,
        [KRPCDefaultValue(typeof(VectorZero))] Tuple<double, double, double> angularVelocity)
    {
        // Rejected here because a null parent would only fail later, when a property first
        // recurses into it.
        if (referenceFrame == null)
            throw new ArgumentNullException(nameof(referenceFrame));
        return new ReferenceFrame(referenceFrame, position.ToVector(), rotation.ToRotation(), velocity.ToVector(), angularVelocity.ToVector());
    }
    
    /// <summary>
    /// Creates a hybrid reference frame.
    /// </summary>
    [KRPCMethod]
    public static ReferenceFrame CreateHybrid(ReferenceFrame position, ReferenceFrame? rotation = null,
        ReferenceFrame? velocity = null, ReferenceFrame? angularVelocity = null)
    {
        if (position == null)
            throw new ArgumentNullException(nameof(position));
        // Example: CreateHybrid(a, b) takes its rotation from b and its origin, velocity and
        // angular velocity from a.
        return new ReferenceFrame(position, rotation ?? position, velocity ?? position, angularVelocity ?? position);
    }
    
    public override bool Equals(ReferenceFrame? other)
    {
        // Body and vehicle are compared by reference. Burns, parents and sub-frames use Equals, so
        // nested Relative and Hybrid frames built from equal inputs compare equal.
        return other is not null && kind == other.kind && ReferenceEquals(body, other.body) && ReferenceEquals(vehicle, other.vehicle) && Equals(burn, other.burn) && Equals(parent, other.parent) && position == other.position && rotation == other.rotation && velocity == other.velocity && angularVelocity == other.angularVelocity && Equals(positionFrame, other.positionFrame) && Equals(rotationFrame, other.rotationFrame) && Equals(velocityFrame, other.velocityFrame) && Equals(angularVelocityFrame, other.angularVelocityFrame);
    }

    public GameObjectState GameObjectState => State;

    public override int GetHashCode()
    {
        // Hashes exactly the fields Equals compares, so equal frames hash alike.
        var hash = new HashCode();
        hash.Add(kind);
        hash.Add(body);
        hash.Add(vehicle);
        hash.Add(burn);
        hash.Add(parent);
        hash.Add(position);
        hash.Add(rotation);
        hash.Add(velocity);
        hash.Add(angularVelocity);
        hash.Add(positionFrame);
        hash.Add(rotationFrame);
        hash.Add(velocityFrame);
        hash.Add(angularVelocityFrame);
        return hash.ToHashCode();
    }

    /// <summary>
    /// A Hybrid frame is only as alive as the least alive of its four source frames. Body and
    /// vehicle kinds ask Vehicles for the state of whichever object is set.
    /// </summary>
    private GameObjectState State => kind switch
    {
        Kind.Relative => parent.GameObjectState,
        Kind.Hybrid => GameObjectStates.LeastAlive(GameObjectStates.LeastAlive(GameObjectStates.LeastAlive(
            positionFrame.GameObjectState, rotationFrame.GameObjectState),
            velocityFrame.GameObjectState), angularVelocityFrame.GameObjectState),
        Kind.Burn => burn!.GameObjectState,
        _ => body is not null ? Vehicles.StateOf(body) : Vehicles.StateOf(vehicle!),
    };
    
    /// <summary>
    /// Every vehicle-based read goes through this wrapper rather than using the stored vehicle
    /// directly.
    /// </summary>
    private global::KSA.Vehicle LiveVehicle => new Vehicle(vehicle!).InternalVehicle;

    /// <summary>
    /// A Relative origin is the stored offset mapped through the parent, so it moves and turns with
    /// the parent.
    /// </summary>
    internal double3 OriginEcl => kind switch
    {
        Kind.Relative => parent.PositionToEcl(position),
        Kind.Hybrid => positionFrame.OriginEcl,
        Kind.Burn => burn!.PositionEcl,
        _ => body is not null ? body.GetPositionEcl() : LiveVehicle.GetPositionEcl(),
    };

    internal double3 VelocityEcl => kind switch
    {
        Kind.Relative => parent.VelocityToEcl(parent.PositionToEcl(position), velocity),
        Kind.Hybrid => velocityFrame.VelocityEcl,
        Kind.Burn => burn!.Body.GetVelocityEcl(),
        _ => body is not null ? body.GetVelocityEcl() : LiveVehicle.GetVelocityEcl(),
    };
    
    /// <summary>
    /// Rotates vectors from this frame's axes into ecliptic axes. The To/From helpers apply it
    /// directly or in its inverse.
    /// </summary>
    internal doubleQuat Rotation2Ecl => kind switch
    {
        Kind.Relative => parent.RotationToEcl(rotation),
        Kind.Hybrid => rotationFrame.Rotation2Ecl,
        Kind.Burn => burn!.Vlf2Ecl,
        Kind.Body => body!.GetCcf2Cce(),
        Kind.BodyNonRotating => body!.GetCci2Cce(),
        Kind.Vehicle => LiveVehicle.GetHelm2Cce(),
        Kind.VehicleSurface => SurfaceRotation2Ecl(LiveVehicle),
        _ => OrbitalRotation2Ecl(LiveVehicle),
    };

    /// <summary>
    /// Chains the east-north-up rotation at the vehicle's position with the parent body's
    /// inertial-to-ecliptic rotation, and throws when GetEnu2Cci gives null.
    /// </summary>
    private static doubleQuat SurfaceRotation2Ecl(global::KSA.Vehicle vehicle)
    {
        var enu2Cci = global::KSA.VehicleReferenceFrameEx.GetEnu2Cci(vehicle.GetPositionCci())
            ?? throw new InvalidOperationException("The vehicle is at the center of the body");
        return doubleQuat.Concatenate(enu2Cci, vehicle.Orbit.Parent.GetCci2Cce());
    }

    /// <summary>
    /// Same chaining as SurfaceRotation2Ecl, using the velocity-based frame built from position and
    /// velocity. It throws when GetVlf2Cci gives null.
    /// </summary>
    private static doubleQuat OrbitalRotation2Ecl(global::KSA.Vehicle vehicle)
    {
        var vlf2Cci = global::KSA.VehicleReferenceFrameEx.GetVlf2Cci(vehicle.GetPositionCci(), vehicle.GetVelocityCci())
            ?? throw new InvalidOperationException("The vehicle has no orbital direction");
        return doubleQuat.Concatenate(vlf2Cci, vehicle.Orbit.Parent.GetCci2Cce());
    }

    /// <summary>
    /// Relative frames add the stored offset, rotated into ecliptic axes, to the parent's angular
    /// velocity. Burn and non-rotating body frames do not spin. Surface frames turn with the parent
    /// body.
    /// </summary>
    internal double3 AngularVelocityEcl => kind switch
    {
        Kind.Relative => parent.AngularVelocityEcl + parent.DirectionToEcl(angularVelocity),
        Kind.Hybrid => angularVelocityFrame.AngularVelocityEcl,
        Kind.Burn => double3.Zero,
        Kind.Body => body!.GetAngularVelocityCce(),
        Kind.BodyNonRotating => double3.Zero,
        Kind.Vehicle => Vectors.AngularVelocityEcl(LiveVehicle),
        Kind.VehicleSurface => LiveVehicle.Orbit.Parent.GetAngularVelocityCce(),
        _ => OrbitalAngularVelocityEcl(LiveVehicle),
    };

    private static double3 OrbitalAngularVelocityEcl(global::KSA.Vehicle vehicle)
    {
        var positionCci = vehicle.GetPositionCci();
        // Orbital rate is r × v / |r|². Example: r = (1,0,0) and v = (0,1,0) give (0,0,1).
        var angularVelocityCci = double3.Cross(positionCci, vehicle.GetVelocityCci()) / positionCci.LengthSquared();
        return Double3Ex.Transform(angularVelocityCci, vehicle.Orbit.Parent.GetCci2Cce());
    }

    /// <summary>
    /// Subtracts the origin before undoing the rotation, the reverse of PositionToEcl.
    /// </summary>
    internal double3 PositionFromEcl(double3 positionEcl) => Double3Ex.Transform(positionEcl - OriginEcl, Rotation2Ecl.Inverse());

    internal double3 PositionToEcl(double3 position) => Double3Ex.Transform(position, Rotation2Ecl) + OriginEcl;

    internal double3 DirectionFromEcl(double3 directionEcl) => Double3Ex.Transform(directionEcl, Rotation2Ecl.Inverse());

    internal double3 DirectionToEcl(double3 direction) => Double3Ex.Transform(direction, Rotation2Ecl);

    internal double3 VelocityFromEcl(double3 positionEcl, double3 velocityEcl)
    {
        // Removes the frame's own velocity and the rotational term ω × (p − origin), where p must
        // be the point's ecliptic position. Example: with ω = (0,0,1), the origin and frame
        // velocity zero, a point at (1,0,0) moving at (0,1,0) comes out at rest.
        var v = velocityEcl - VelocityEcl - double3.Cross(AngularVelocityEcl, positionEcl - OriginEcl);
        return Double3Ex.Transform(v, Rotation2Ecl.Inverse());
    }
    
    /// <summary>
    /// Inverse of VelocityFromEcl: rotates the velocity, then adds back the frame velocity and the
    /// rotational term.
    /// </summary>
    internal double3 VelocityToEcl(double3 positionEcl, double3 velocity) => Double3Ex.Transform(velocity, Rotation2Ecl) + VelocityEcl + double3.Cross(AngularVelocityEcl, positionEcl - OriginEcl);
    
    /// <summary>
    /// Composes the given ecliptic orientation with the inverse frame rotation, giving the
    /// orientation relative to this frame.
    /// </summary>
    internal doubleQuat RotationFromEcl(doubleQuat rotation2Ecl) => doubleQuat.Concatenate(rotation2Ecl, Rotation2Ecl.Inverse());

    internal doubleQuat RotationToEcl(doubleQuat rotation) => doubleQuat.Concatenate(rotation, Rotation2Ecl);
    
    /// <summary>
    /// Subtracts the frame's spin, then expresses the remainder in frame axes.
    /// </summary>
    internal double3 AngularVelocityFromEcl(double3 angularVelocityEcl) => Double3Ex.Transform(angularVelocityEcl - AngularVelocityEcl, Rotation2Ecl.Inverse());

    internal double3 AngularVelocityToEcl(double3 angularVelocity) => Double3Ex.Transform(angularVelocity, Rotation2Ecl) + AngularVelocityEcl;

    /// <summary>
    /// Default-value factories named by the KRPCDefaultValue attributes on CreateRelative.
    /// </summary>
    private static class VectorZero
    {
        public static object Create() => Tuple.Create(0d, 0d, 0d);
    }

    private static class QuaternionIdentity
    {
        /// <summary>
        /// Identity quaternion, with the real part given last.
        /// </summary>
        public static object Create() => Tuple.Create(0d, 0d, 0d, 1d);
    }
}
