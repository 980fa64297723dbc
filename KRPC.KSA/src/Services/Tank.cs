using System;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.KSA.Services;

/// <summary>
/// A single propellant tank. Becomes invalid when it is destroyed.
/// </summary>
[KRPCClass(Service = "KSA")]
public class Tank : Equatable<Tank>, IGameObjectState
{
    private readonly global::KSA.Tank tank;

    internal Tank(Part part, global::KSA.Tank tank)
    {
        Part = part;
        this.tank = tank;
    }

    /// <summary>
    /// Equality is by identity of the wrapped game tank, so two wrappers over the same tank compare
    /// equal. The hash code uses the same tank, so it agrees with Equals.
    /// </summary>
    public override bool Equals(Tank? other)
        => other is not null && ReferenceEquals(tank, other.tank);

    public GameObjectState GameObjectState => Part.GameObjectState;

    public override int GetHashCode() => tank.GetHashCode();

    /// <summary>
    /// Part object.
    /// </summary>
    [KRPCProperty]
    public Part Part { get; }

    /// <summary>
    /// Underlying KSA tank. Throws if the part has been destroyed.
    /// </summary>
    private global::KSA.Tank InternalTank
    {
        get
        {
            // The value is discarded. The access is kept only for the check it performs on the
            // part, so a tank whose part is gone is never returned.
            _ = Part.InternalPart;
            return tank;
        }
    }

    /// <summary>
    /// Storage volume of the tank, in m³.
    /// </summary>
    [KRPCProperty]
    public float Volume => InternalTank.StorageVolume;

    /// <summary>
    /// Maximum pressure the tank can withstand, in Pa.
    /// </summary>
    [KRPCProperty]
    public float RatedPressure => InternalTank.RatedPressure;

    /// <summary>
    /// Fraction of the tank's volume that is currently filled, between 0 and 1.
    /// </summary>
    [KRPCProperty]
    public float FilledFraction => InternalTank.FilledFraction(Part.InternalPart.Tree.Moles.States);

    /// <summary>
    /// Whether this tank can supply propellant to the solver.
    /// </summary>
    [KRPCProperty]
    public bool PropellantUseEnabled
    {
        get => InternalTank.PropellantUseEnabled;
        set => InternalTank.PropellantUseEnabled = value;
    }

    /// <summary>
    /// How this tank transfers propellant to other tanks of the same composition.
    /// Any mode but <see cref="TankTransferMode.None"/> requires a patched KSA.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when another mode than the default while the API is not patched.</exception>
    [KRPCProperty]
    public TankTransferMode TransferMode
    {
        get => InternalTank.TransferMode.Map<TankTransferMode>();
        set
        {
            // Out-of-range numbers are rejected here because the byte cast below would otherwise
            // pass any value through.
            if (!Enum.IsDefined(value))
                throw new ArgumentOutOfRangeException(nameof(value));
            // None is always accepted, so clients can reset the mode even without the patch.
            if (value != TankTransferMode.None && !Utils.TankTransfers.Patched)
                throw new InvalidOperationException("Tank transfers are not supported by this version of KSA");
            // The cast relies on both enums sharing the same numbering.
            var mode = (global::KSA.TankTransferMode)(byte)value;
            InternalTank.TransferMode = mode;
            Utils.TankTransfers.Hold(InternalTank, mode);
        }
    }
}
