using KRPC.KSA.Utils;
using KRPC.Service.Attributes;
using KRPC.Utils;
using KSA;
using System;
using System.Collections.Generic;
namespace KRPC.KSA.Services;

[KRPCClass(Service = "KSA")]
/// <summary>
/// Projected life-support state for one habitat zone.
/// </summary>
public class MissionSupplies : Equatable<MissionSupplies>, IGameObjectState
{
    private readonly HabitatZone zone;

    internal MissionSupplies (HabitatZone zone)
    {
        this.zone = zone;
    }

    /// <inheritdoc/>
    public override bool Equals (MissionSupplies? other)
    {
        return other is not null && zone.Equals (other.zone);
    }

    /// <inheritdoc/>
    public GameObjectState GameObjectState => zone.GameObjectState == GameObjectState.Active && !Compute (zone).HasValue ? GameObjectState.Removed : zone.GameObjectState;

    /// <inheritdoc/>
    public override int GetHashCode () => zone.GetHashCode ();

    // Runs the game's forecaster and mission calculator, returning the result for this zone.
    internal static ZoneMission? Compute (HabitatZone zone)
    {
        // With life support disabled by the rules, no zone has a projection.
        if (!Universe.Rules.LifeSupport)
            return null;
        Vehicle vehicle = zone.Vehicle;
        PartTree tree = vehicle.InternalVehicle.Parts;
        if (tree.Mission is null)
            return null;
        MissionLegs legs = new Mission (vehicle).RemainingLegs;
        // Only a planned mission with time still remaining is projected. A zero or negative total
        // gives no result.
        if (legs.Status != MissionLegsStatus.Planned || legs.Total <= UniverseTime.Zero)
            return null;
        ReadOnlySpan<global::KSA.HabitatZone> zones = tree.EnsureHabitatZones ();
        // The buffers are static and shared by every instance, so each run clears and refills
        // them. A result must be taken out before the next call.
        forecasts.Clear ();
        missions.Clear ();
        global::KSA.LifeSupport.ComputeZoneForecasts (tree, tree.Moles.States, null, false,
            global::KSA.LifeSupport.GetFlightAir (tree), forecasts);
        global::KSA.MissionSupplies.Compute (tree, zones, forecasts, ref legs, missions);
        global::KSA.HabitatZone internalZone = zone.InternalZone;
        // Entry i of missions belongs to zones[i], so the zone is matched by reference. The count
        // check stops at the shorter list.
        for (int i = 0; i < zones.Length && i < missions.Count; ++i)
            if (ReferenceEquals (zones[i], internalZone))
                return missions[i];
        return null;
    }

    /// <summary>
    /// Every property below throws this when Compute gives no result, rather than returning a
    /// default.
    /// </summary>
    private ZoneMission ZoneMission => Compute (zone) ?? throw new InvalidOperationException ("The vehicle has no mission to check");

    // Converts a universe time to seconds, with infinity when it never happens.
    private static float Seconds (UniverseTime time) => time.IsEndOfTime () ? float.PositiveInfinity : (float)time.Seconds ();

    // The seconds from now until a universe time, with infinity when it never happens.
    private static float SecondsFromNow (UniverseTime time) => time.IsEndOfTime () ? float.PositiveInfinity : Seconds (time - Universe.GetElapsedTime ());

    /// <summary>
    /// How the mission goes: whether it lasts, runs short or demands an abort.
    /// </summary>
    [KRPCProperty]
    public MissionSupplyVerdict Verdict => ZoneMission.Verdict.Map<MissionSupplyVerdict>();

    /// <summary>
    /// Missing supply, in seconds (negative for spare supply).
    /// </summary>
    [KRPCProperty]
    public float ShortBy => Seconds (ZoneMission.ShortBy);

    /// <summary>
    /// Supply that runs out first.
    /// </summary>
    [KRPCProperty]
    public LifeSupportSupply FirstSupply => ZoneMission.FirstSupply.Map<LifeSupportSupply>();

    /// <summary>
    /// Time, in seconds, until the given supply runs out, given the mission's
    /// maximum crew.
    /// </summary>
    [KRPCMethod]
    public float TimeLeft (LifeSupportSupply supply)
    {
        ZoneMission mission = ZoneMission;
        // A value outside the four supplies is rejected, not mapped to zero.
        return supply switch
        {
            LifeSupportSupply.Air => SecondsFromNow (mission.AirEnds),
            LifeSupportSupply.Scrubber => SecondsFromNow (mission.ScrubberEnds),
            LifeSupportSupply.Water => SecondsFromNow (mission.WaterEnds),
            LifeSupportSupply.Food => SecondsFromNow (mission.FoodEnds),
            _ => throw new ArgumentException ("Unknown supply"),
        };
    }

    /// <summary>
    /// T-minus, in seconds, of the mission end.
    /// </summary>
    [KRPCProperty]
    public float End => SecondsFromNow (ZoneMission.End);

    // Scratch buffers the game expects, reused across queries.
    private static readonly List<LifeSupportForecast> forecasts = new();
    private static readonly List<ZoneMission> missions = new();
}
