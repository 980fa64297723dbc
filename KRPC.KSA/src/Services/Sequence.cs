using System;
using KRPC.Utils;
using KRPC.Service.Attributes;
using KRPC.KSA.Utils;

namespace KRPC.KSA.Services;

/// <summary>
/// Represents a stage of a vehicle's ascent facility.
/// </summary>
[KRPCClass(Service = "KSA")]
public class Sequence : Equatable<Sequence>, IGameObjectState
{
    private readonly global::KSA.Vehicle vehicle;

    /// <summary>
    /// A sequence is identified by its vehicle reference and number, and holds no cached
    /// performance data.
    /// </summary>
    internal Sequence(global::KSA.Vehicle vehicle, int number)
    {
        this.vehicle = vehicle;
        Number = number;
    }

    public override bool Equals(Sequence? other) =>
        other is not null && ReferenceEquals(vehicle, other.vehicle) && Number == other.Number;

    public GameObjectState GameObjectState => Vehicles.StateOf(vehicle);
    
    public override int GetHashCode() => HashCode.Combine(vehicle, Number);
    
    /// <summary>
    /// The index of the sequence in the ascent facility.
    /// </summary>
    [KRPCProperty]
    public int Number { get; }
    
    /// <summary>
    /// Recomputed on every read. Separate property reads may therefore reflect different moments.
    /// </summary>
    private global::KSA.SequencePerformance Performance => Sequences.Performance(new Vehicle(vehicle).InternalVehicle, Number);

    /// <summary>
    /// Whether the sequence has been activated.
    /// </summary>
    [KRPCProperty]
    public bool Activated => Sequences.Find(new Vehicle(vehicle).InternalVehicle, Number).Activated;
    
    /// <summary>
    /// The delta-v associated with the sequence, in meters per second.
    /// </summary>
    [KRPCProperty]
    public float DeltaV => Performance.DeltaV;

    /// <summary>
    /// The thrust of all active engines enabled in the sequence, in Newtons.
    /// </summary>
    [KRPCProperty]
    public float Thrust => Performance.Thrust;

    /// <summary>
    /// The mean specific impulse of all active engines enabled in the sequence, in seconds.
    /// </summary>
    [KRPCProperty]
    public float SpecificImpulse => Performance.Isp;
    
    /// <summary>
    /// The total burn time associated with the sequence, in seconds.
    /// </summary>
    [KRPCProperty]
    public float BurnTime
    {
        get
        {
            var performance = Performance;
            // Burn time is burned mass divided by flow, for example 10 over 0.5 per second gives
            // 20 s. No flow gives 0 instead of dividing by zero.
            return performance.MassFlowRate > 0 ? performance.BurnedFuelMass / performance.MassFlowRate : 0;
        }
    }
    
    /// <summary>
    /// The total mass immediately before the sequence was started, in metric tons.
    /// </summary>
    [KRPCProperty]
    public float StartMass => Performance.WetMass;

    /// <summary>
    /// The total mass immediately before the sequence was ended, in metric tons.
    /// </summary>
    [KRPCProperty]
    public float EndMass
    {
        get
        {
            var performance = Performance;
            // Mass left once the burned fuel is gone, for example 50 − 30 = 20.
            return performance.WetMass - performance.BurnedFuelMass;
        }
    }
    
    /// <summary>
    /// The amount of fuel burned during the sequence, in metric tons.
    /// </summary>
    [KRPCProperty]
    public float PropellantMass => Performance.BurnedFuelMass;
}
