using System;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA.Services;

/// <summary>
/// An electrical power consumer within a part.
/// </summary>
[KRPCClass(Service = "KSA")]
public partial class PowerConsumer : Equatable<PowerConsumer>, IGameObjectState
{
    /// <summary>
    /// Equality and hashing use this module's reference identity.
    /// </summary>
    readonly global::KSA.PowerConsumer module;

    internal PowerConsumer(global::KRPC.KSA.Services.Part part, global::KSA.PowerConsumer module)
    {
        Part = part;
        this.module = module;
    }

    public override bool Equals(PowerConsumer? other)
        => other != null && ReferenceEquals(module, other.module);

    /// <inheritdoc />
    public GameObjectState GameObjectState => Part.GameObjectState;

    public override int GetHashCode() => module.GetHashCode();

    /// <summary>
    /// The part that has this consumer.
    /// </summary>
    [KRPCProperty]
    public global::KRPC.KSA.Services.Part Part { get; }

    /// <summary>
    /// Returns true if the consumer is currently drawing power.
    /// </summary>
    /// <remarks>
    /// A consumer may be inactive e.g. due to an insufficient supply of power.
    /// </remarks>
    [KRPCProperty]
    public bool Active => State.Active;

    /// <summary>
    /// Electrical power the consumer draws, in watts.
    /// </summary>
    internal float Power => State.Power;

    PowerConsumerState State => ModuleStates.Of<global::KSA.PowerConsumer, PowerConsumerState>(Part.InternalVehicle, module);

    /// <summary>
    /// Is there a power switch for the consumer.
    /// </summary>
    [KRPCProperty]
    public bool HasPowerSwitch => module.PowerSwitch;

    /// <summary>
    /// Used by Mode, StandbyInStorms and Status, which all throw InvalidOperationException when the
    /// consumer has no power switch. Check HasPowerSwitch first.
    /// </summary>
    global::KSA.PowerConsumer Switched {
        get {
            if (!module.PowerSwitch)
                throw new InvalidOperationException("The part has no power switch");
            return module;
        }
    }

    /// <summary>
    /// The status mode of the consumer's power switch, if it has one.
    /// </summary>
    [KRPCProperty]
    public PowerMode Mode {
        // Any switch mode other than Off or On reads as Auto.
        get => ToMode(Switched.Mode);
        // FromMode throws for undefined PowerMode values before SetMode is called.
        set => Switched.SetMode(FromMode(value));
    }

    /// <summary>
    /// Whether the consumer should stand by when it detects a solar storm.
    /// </summary>
    [KRPCProperty]
    public bool StandbyInStorms {
        get => Switched.StandbyInStorms;
        set => Switched.SetStandbyInStorms(value);
    }

    /// <summary>
    /// Returns the status of the consumer.
    /// </summary>
    [KRPCProperty]
    public PowerStatus Status {
        get {
            // Needs the vehicle's part list, so it throws if the vehicle no longer exists. Any
            // game status not listed maps to On.
            return Switched.ComputeStatus(Part.InternalVehicle.Parts) switch {
                global::KSA.PowerStatus.Off => PowerStatus.Off,
                global::KSA.PowerStatus.Standby => PowerStatus.Standby,
                global::KSA.PowerStatus.Rebooting => PowerStatus.Rebooting,
                global::KSA.PowerStatus.Low => PowerStatus.Low,
                global::KSA.PowerStatus.Out => PowerStatus.Out,
                global::KSA.PowerStatus.Failed => PowerStatus.Failed,
                _ => PowerStatus.On
            };
        }
    }

    static PowerMode ToMode(PowerSwitchMode mode)
    {
        return mode switch {
            PowerSwitchMode.Off => PowerMode.Off,
            PowerSwitchMode.On => PowerMode.On,
            _ => PowerMode.Auto
        };
    }

    static PowerSwitchMode FromMode(PowerMode mode)
    {
        return mode switch {
            PowerMode.Off => PowerSwitchMode.Off,
            PowerMode.Auto => PowerSwitchMode.Auto,
            PowerMode.On => PowerSwitchMode.On,
            _ => throw new ArgumentException("Unknown power mode")
        };
    }
}
