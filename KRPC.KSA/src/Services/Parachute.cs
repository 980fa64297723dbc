using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;
using System;
namespace KRPC.KSA.Services;

[KRPCClass (Service = "KSA")]
/// <summary>
/// A parachute on a part.
/// </summary>
public class Parachute : Equatable<Parachute>, IGameObjectState
{
    private readonly global::KSA.Parachute parachute;

    internal Parachute (Part part, global::KSA.Parachute parachute)
    {
        Part = part;
        this.parachute = parachute;
    }

    /// <inheritdoc/>
    public override bool Equals (Parachute? other) => other is not null && ReferenceEquals (parachute, other.parachute);

    /// <inheritdoc/>
    public GameObjectState GameObjectState => Part.GameObjectState;

    /// <inheritdoc/>
    public override int GetHashCode () => parachute.GetHashCode ();

    /// <summary>
    /// Part to which the parachute is attached.
    /// </summary>
    [KRPCProperty]
    public Part Part { get; }

    /// <summary>
    /// State of the parachute.
    /// </summary>
    [KRPCProperty]
    public ParachuteState State
    {
        get
        {
            // Read only for the access to the part. The value is discarded and the cached
            // parachute is used directly.
            _ = Part.InternalPart;
            return parachute.State == ChuteState.Packed ? ParachuteState.Stowed : parachute.State.Map<ParachuteState> ();
        }
    }

    /// <summary>
    /// Fill of the parachute, between zero and one.
    /// </summary>
    [KRPCProperty]
    public float Fill
    {
        get
        {
            _ = Part.InternalPart;
            return parachute.Fill;
        }
    }

    /// <summary>
    /// Nominal deployment altitude, in m; the automatic mode deploys the
    /// parachute below this altitude.
    /// </summary>
    [KRPCProperty]
    public float DeployAltitude
    {
        get
        {
            // Same discarded read of the part as in State.
            _ = Part.InternalPart;
            return parachute.Tuning.DeployAltitudeM;
        }
    }

    /// <summary>
    /// Whether the parachute can be cut away.
    /// </summary>
    [KRPCProperty]
    public bool CanCut
    {
        get
        {
            var cuts = Part.InternalPart.SubtreeModules.Get<ParachuteCut> ();
            // Only the first cut module in the part's subtree is considered, matching the one Cut
            // activates.
            return cuts.Length > 0 && cuts[0].IsEnabled;
        }
    }

    /// <summary>
    /// Deploys the parachute.
    /// </summary>
    [KRPCMethod]
    public void Deploy ()
    {
        var part = Part.InternalPart;
        var deployers = part.SubtreeModules.Get<ParachuteDeploy> ();
        // Deploying is only allowed from Packed and is checked before anything is activated.
        if (deployers.Length == 0 || parachute.State != ChuteState.Packed)
            throw new InvalidOperationException ("The parachute cannot deploy");
        // The first deploy module is activated on the vehicle that owns the part's tree.
        deployers[0].SetIsActive (part.Tree.OwningVehicle, true);
        // Blocks until the state leaves Packed, with 10 as the limit passed to Waits.Until.
        Waits.Until (() => parachute.State != ChuteState.Packed, 10);
    }

    /// <summary>
    /// Cuts the parachute away.
    /// </summary>
    [KRPCMethod]
    public void Cut ()
    {
        // CanCut already requires an enabled cut module, so the indexing below has an element.
        if (!CanCut)
            throw new InvalidOperationException ("The parachute cannot be cut");
        var part = Part.InternalPart;
        part.SubtreeModules.Get<ParachuteCut> ()[0].SetIsActive (part.Tree.OwningVehicle, true);
        // Blocks until the state becomes Cut, with the same limit of 10.
        Waits.Until (() => parachute.State == ChuteState.Cut, 10);
    }
}
