/*
 * Wraps a part's thruster controller as an RCS object for the KSA service. Equality and hashing
 * follow the wrapped controller, and game-object state comes from the owning part.
 */
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services;

/// <summary>
/// RCS module
/// </summary>
[KRPCClass(Service = "KSA")]
public class RCS : Equatable<RCS>, IGameObjectState
{
    readonly global::KSA.ThrusterController thruster;

    internal RCS(global::KRPC.KSA.Services.Part part, global::KSA.ThrusterController thruster)
    {
        Part = part;
        this.thruster = thruster;
    }

    public override bool Equals(RCS? other)
        => other != null && ReferenceEquals(thruster, other.thruster);

    /// <inheritdoc />
    public GameObjectState GameObjectState => Part.GameObjectState;

    public override int GetHashCode() => thruster.GetHashCode();

    /// <summary>
    /// The part that has this module.
    /// </summary>
    [KRPCProperty]
    public global::KRPC.KSA.Services.Part Part { get; }

    /// <summary>
    /// Whether the RCS module is active.
    /// </summary>
    [KRPCProperty]
    public bool Active
    {
        get {
            // Reading InternalPart runs the part's existence check, so a destroyed part throws
            // ObjectDestroyedException instead of returning a stale flag.
            _ = Part.InternalPart;
            return thruster.IsActive;
        }
        set {
            // InternalVehicle runs the same existence check before the controller is changed.
            thruster.SetIsActive(Part.InternalVehicle, value);
            // Waits on the condition that the controller's flag equals the requested value.
            Waits.Until(() => thruster.IsActive == value, 10);
        }
    }
}
