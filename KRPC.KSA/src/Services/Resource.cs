/*
 * Presents each substance stored in a vehicle, or in a part's subtree, as a value keyed by
 * vehicle, optional part and substance name. Of builds one entry per distinct name found in the
 * mole modules. Amount and Max hold no data of their own: each access resolves the vehicle again
 * and sums over the modules whose substance name matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.KSA.Utils;
using KRPC.Utils;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services;

/// <summary>
/// Represents an abundance of some kind of chemical or material.
/// </summary>
[KRPCClass(Service = "KSA")]
public class Resource : Equatable<Resource>, IGameObjectState
{
    private readonly global::KSA.Vehicle vehicle;
    
    private readonly global::KSA.Part? part;

    private Resource(global::KSA.Vehicle vehicle, global::KSA.Part? part, string name)
    {
        this.vehicle = vehicle;
        this.part = part;
        Name = name;
    }
    
    internal static IList<Resource> Of(global::KSA.Vehicle vehicle, global::KSA.Part? part = null)
    {
        // Distinct leaves one Resource per name even when several modules hold that substance. The
        // list is empty when there are no modules.
        return Moles(vehicle, part).Select(static mole => mole.SubstancePhase.Name).Distinct()
            .Select(name => new Resource(vehicle, part, name)).ToList();
    }

    /// <summary>
    /// With no part, takes every mole module of the vehicle, and otherwise the modules in the
    /// part's subtree. The result is copied to an array.
    /// </summary>
    private static IEnumerable<global::KSA.Mole> Moles(global::KSA.Vehicle vehicle, global::KSA.Part? part) => (part is null ? vehicle.Parts.Moles.Modules : part.SubtreeModules.Get<global::KSA.Mole>()).ToArray();

    public override bool Equals(Resource? other)
    {
        // Vehicle and part are matched by reference, so the same substance in two parts gives two
        // distinct resources.
        return other is not null && ReferenceEquals(vehicle, other.vehicle) && ReferenceEquals(part, other.part) && Name == other.Name;
    }

    public GameObjectState GameObjectState => part is null ? Vehicles.StateOf(vehicle) : Part.StateOf(part);
    
    public override int GetHashCode() => HashCode.Combine(vehicle, part, Name);

    /// <summary>
    /// The name of the substance.
    /// </summary>
    [KRPCProperty]
    public string Name { get; }
    
    /// <summary>
    /// The amount of the substance, in metric tons.
    /// </summary>
    [KRPCProperty]
    public float Amount => (float)Sum(static (mole, state) => state.Mass);
    
    /// <summary>
    /// The maximum amount of the substance that can be stored, in metric tons.
    /// </summary>
    [KRPCProperty]
    public float Max => (float)Sum(static (mole, state) => mole.GetStoredMass(mole.ContainerVolume));

    private double Sum(global::System.Func<global::KSA.Mole, global::KSA.MoleState, double> value)
    {
        // For part-scoped resources, the vehicle is obtained through the part wrapper, not the
        // stored vehicle field.
        var vehicle = part is null ? new Vehicle(this.vehicle).InternalVehicle : new Part(part).InternalVehicle;
        var moles = vehicle.Parts.Moles;
        var sum = 0.0;
        foreach (var mole in Moles(vehicle, part))
        {
            // Sums only modules whose name matches, giving 0 when none does.
            if (mole.SubstancePhase.Name == Name)
                sum += value(mole, moles.GetState(mole));
        }
        return sum;
    }
}
