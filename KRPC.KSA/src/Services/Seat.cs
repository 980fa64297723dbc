/*
 * Wraps a part's crew seat module and lets clients read or change the kitten assigned to it.
 * Clearing a seat, or seating a kitten that is not seated, calls Vehicle.SetSeatCrew directly. A
 * kitten already in another seat of the same vehicle goes through Move, which checks habitat zones
 * and incapacity. Equality is by seat-module reference, and the state follows the owning part.
 */
using System;
using KRPC.Service.Attributes;
using KRPC.KSA.Utils;
using KRPC.Utils;

namespace KRPC.KSA.Services;

/// <summary>
/// Represents the seat that a kitten can occupy.
/// </summary>
[KRPCClass(Service = "KSA")]
public class Seat : Equatable<Seat>, IGameObjectState
{
    private readonly global::KSA.IVASeat module;

    internal Seat(Part part, global::KSA.IVASeat module)
    {
        Part = part;
        this.module = module;
    }

    public override bool Equals(Seat? other) => other is not null && ReferenceEquals(module, other.module);

    public GameObjectState GameObjectState => Part.GameObjectState;

    public override int GetHashCode() => module.GetHashCode();

    /// <summary>
    /// Gets the part that this seat is part of.
    /// </summary>
    [KRPCProperty]
    public Part Part { get; }

    internal global::KSA.IVASeat InternalSeat
    {
        get
        {
            // Reads the part's internal part and discards it, so the part is resolved before the
            // seat module is handed out.
            _ = Part.InternalPart;
            return module;
        }
    }
    
    /// <summary>
    /// Gets or sets the kitten assigned to this seat. Undefined if unoccupied.
    /// </summary>
    [KRPCProperty(Nullable = true)]
    public Kitten? Kitten
    {
        get
        {
            var hash = InternalSeat.AssignedKittenHash;
            // A zero hash marks an empty seat. A hash with no roster entry also yields null.
            if (hash == global::KSA.KeyHash.Zero)
                return null;
            var kitten = global::KSA.Universe.KittenRoster.Find(hash);
            return kitten is null ? null : new Kitten(kitten.Name);
        }
        set
        {
            var seat = InternalSeat;
            var vehicle = Part.InternalVehicle;
            if (value is null)
            {
                // Assigning null empties the seat by writing the zero hash.
                global::KSA.Vehicle.SetSeatCrew(seat, global::KSA.KeyHash.Zero, vehicle.Id, vehicle.HasLaunched);
            }
            else
            {
                var entry = value.Entry;
                // Killed, retired and EVA kittens are rejected in that order, before any seat is
                // touched.
                if (entry.Kia)
                    throw new InvalidOperationException("The kitten was killed in action");
                if (entry.Retired)
                    throw new InvalidOperationException("The kitten has retired");
                if (value.OnEva)
                    throw new InvalidOperationException("The kitten is on EVA");
                var current = value.Seat;
                // A kitten that is not seated is assigned directly. If it already sits in this
                // seat, nothing happens.
                if (current is null)
                {
                    global::KSA.Vehicle.SetSeatCrew(seat, entry.NameHash, vehicle.Id, vehicle.HasLaunched);
                }
                else if (!current.Equals(this))
                {
                    // Moves are allowed only within one vehicle, checked by reference on the
                    // internal vehicles.
                    if (!ReferenceEquals(current.Part.InternalVehicle, vehicle))
                        throw new InvalidOperationException("The kitten is in another vehicle");
                    Move(vehicle, current.module, seat, entry);
                }
            }
        }
    }

    private static void Move(global::KSA.Vehicle vehicle, global::KSA.IVASeat from, global::KSA.IVASeat to, global::KSA.KittenRosterEntryData entry)
    {
        var parts = vehicle.Parts;
        // Only None and Disjoint zone matches are rejected, and every other result continues.
        switch (global::KSA.Vehicle.CompareZones(parts, from, to))
        {
            case global::KSA.ZoneMatch.None:
                throw new InvalidOperationException("The seat is in no habitat zone");
            case global::KSA.ZoneMatch.Disjoint:
                throw new InvalidOperationException("The seat is in another habitat zone");
        }
        // Incapacity blocks a move only when the life-support rule is on.
        if (global::KSA.Universe.Rules.LifeSupport && entry.Condition.IsIncapacitated(global::KSA.Universe.GetElapsedTime()))
            throw new InvalidOperationException("The kitten is incapacitated");
        // Any occupant of the target seat is removed before MoveCrew, and put back if the move
        // fails.
        var occupant = to.AssignedKittenHash;
        if (occupant != global::KSA.KeyHash.Zero)
            global::KSA.Vehicle.SetSeatCrew(to, global::KSA.KeyHash.Zero, vehicle.Id, vehicle.HasLaunched);
        var result = global::KSA.Vehicle.MoveCrew(parts, entry.NameHash, to);
        // Domino is the only result treated as success. Any other result restores the previous
        // occupant and reports the result in the exception.
        if (result != global::KSA.CrewMoveResult.Domino)
        {
            if (occupant != global::KSA.KeyHash.Zero)
                global::KSA.Vehicle.SetSeatCrew(to, occupant, vehicle.Id, vehicle.HasLaunched);
            throw new InvalidOperationException("The kitten could not move seats: " + result);
        }
    }
}
