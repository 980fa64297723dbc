using System;
using KRPC.KSA.Utils;
using KRPC.Utils;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services;

/// <summary>
/// A source of electricity from sunlight.
/// </summary>
[KRPCClass(Service = "KSA")]
public partial class SolarPanel : Equatable<SolarPanel>, IGameObjectState
{
    private readonly global::KSA.SolarPanel module;

    internal SolarPanel(Part part, global::KSA.SolarPanel module)
    {
        Part = part;
        this.module = module;
    }

    public override bool Equals(SolarPanel? other) => other is not null && ReferenceEquals(module, other.module);

    public GameObjectState GameObjectState => Part.GameObjectState;

    public override int GetHashCode() => module.GetHashCode();
    
    /// <summary>
    /// The part that the panel is part of.
    /// </summary>
    [KRPCProperty]
    public Part Part { get; }
    
    /// <summary>
    /// The method of deploying the panel, if it can be deployed and retracted.
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public Deployable? Deployable
    {
        get
        {
            // Read only for its effect, so the part is resolved before the module is used.
            _ = Part.InternalPart;
            var deployable = module.KeyframeAnimationModule;
            // Null when the panel has no keyframe animation module and therefore cannot be
            // deployed or retracted.
            return deployable is null ? null : new Deployable(Part, deployable);
        }
    }

    /// <summary>
    /// Whether electricity is being produced.
    /// </summary>
    [KRPCProperty]
    public bool Active => State.Active;
    
    /// <summary>
    /// The angle between the panel normal and the sunlight, in degrees.
    /// </summary>
    [KRPCProperty]
    public float SunAngle => (float)(State.SunAoA * (180.0 / Math.PI));
    
    /// <summary>
    /// Whether the panel is in darkness.
    /// </summary>
    [KRPCProperty]
    public bool Occluded => State.IsOccluded;

    /// <summary>
    /// Electrical power the panel supplies, in watts.
    /// </summary>
    internal float Power => State.Power;

    private global::KSA.SolarPanelState State => ModuleStates.Of<global::KSA.SolarPanel, global::KSA.SolarPanelState>(Part.InternalVehicle, module);
}
