// Stands in for the game's mission planning: the mission plan of a vehicle, the legs it takes
// (out, stay, waiting to return, back) worked out from the bodies' orbits, the time left of them
// after launch, and whether each habitat zone's supplies last the mission.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSA
{
    public enum MissionDestination
    {
        None,
        LowOrbit,
        OtherBody
    }

    public enum MissionArrival
    {
        Flyby,
        Orbit,
        Land
    }

    public enum MissionTrip
    {
        Return,
        OneWay
    }

    /// <summary>
    /// The plan of a vehicle's mission.
    /// </summary>
    public class MissionPlan
    {
        public MissionPlan (MissionDestination destination, string bodyId, MissionArrival arrival, MissionTrip trip,
            UniverseTime stay, bool custom = false, UniverseTime customLength = default)
        {
            Destination = destination;
            BodyId = bodyId;
            Arrival = arrival;
            Trip = trip;
            Stay = stay;
            Custom = custom;
            CustomLength = customLength;
        }

        public MissionDestination Destination { get; }

        /// <summary>
        /// Id of the destination body, for <see cref="MissionDestination.OtherBody"/>.
        /// </summary>
        public string BodyId { get; }

        public MissionArrival Arrival { get; }

        public MissionTrip Trip { get; }

        /// <summary>
        /// Whether the length is given rather than worked out.
        /// </summary>
        public bool Custom { get; }

        public UniverseTime CustomLength { get; }

        /// <summary>
        /// Time to stay at the destination.
        /// </summary>
        public UniverseTime Stay { get; }

        public UniverseTime? ArrivedAt { get; internal set; }

        public UniverseTime? LeftAt { get; internal set; }

        /// <summary>
        /// The destination body, if it can be found.
        /// </summary>
        internal IParentBody Body
        {
            get {
                var system = Universe.CurrentSystem;
                if (Destination == MissionDestination.LowOrbit)
                    return system?.HomeBody;
                return Destination == MissionDestination.OtherBody && system != null && system.All.TryGet (BodyId, out var body)
                    ? body as IParentBody : null;
            }
        }

        /// <summary>
        /// Notes when a vehicle arrives at its destination (in orbit of it, or landed on it) and
        /// when it leaves again.
        /// </summary>
        internal void Track (Vehicle vehicle)
        {
            var body = Body;
            var orbit = vehicle.Orbit;
            bool there = body != null && vehicle.Parent == body && (Destination == MissionDestination.OtherBody
                || orbit.Eccentricity < 1 && orbit.Periapsis > body.GetAtmosphereRadius ());
            var now = Universe.GetElapsedTime ();
            if (ArrivedAt == null && there && vehicle.HasLaunched)
                ArrivedAt = now;
            else if (ArrivedAt != null && LeftAt == null && !there)
                LeftAt = now;
        }
    }

    public enum MissionLegsStatus
    {
        Ok,
        Infeasible,
        Planned,
        Complete
    }

    /// <summary>
    /// The legs of a mission.
    /// </summary>
    public struct MissionLegs
    {
        public MissionLegsStatus Status { get; internal set; }

        public UniverseTime Out { get; internal set; }

        public UniverseTime Stay { get; internal set; }

        public UniverseTime Back { get; internal set; }

        /// <summary>
        /// Time waited at the destination for the way back to open.
        /// </summary>
        public UniverseTime ReturnWait { get; internal set; }

        public UniverseTime Total => Out + Stay + ReturnWait + Back;
    }

    /// <summary>
    /// Works out the legs of a mission plan.
    /// </summary>
    public static class MissionPicker
    {
        /// <summary>
        /// Ascent to a low orbit, and descent from one, in s.
        /// </summary>
        const double AscentSeconds = 600;
        const double DescentSeconds = 3600;

        /// <summary>
        /// Half the period of the ellipse between two radii around a body: a transfer's time.
        /// </summary>
        static double Transfer (double r1, double r2, double mu) => Math.PI * Math.Sqrt (Math.Pow ((r1 + r2) / 2, 3) / mu);

        public static MissionLegs ComputeLegs (MissionPlan plan)
        {
            if (plan.Custom)
                return new MissionLegs {
                    Status = plan.CustomLength > UniverseTime.Zero ? MissionLegsStatus.Ok : MissionLegsStatus.Infeasible,
                    Out = plan.CustomLength
                };
            var home = Universe.CurrentSystem?.HomeBody;
            var stay = plan.Arrival == MissionArrival.Flyby ? UniverseTime.Zero : plan.Stay;
            bool back = plan.Trip == MissionTrip.Return;
            if (plan.Destination == MissionDestination.LowOrbit && home != null)
                return new MissionLegs {
                    Status = MissionLegsStatus.Ok,
                    Out = new UniverseTime (AscentSeconds),
                    Stay = stay,
                    Back = new UniverseTime (back ? DescentSeconds : 0)
                };
            if (plan.Destination != MissionDestination.OtherBody || home?.Orbit == null || plan.Body is not IOrbiter { Orbit: { } target })
                return new MissionLegs { Status = MissionLegsStatus.Infeasible };
            double transfer, wait = 0;
            if (target.Parent == home) {
                transfer = Transfer (home.GetAtmosphereRadius () * 1.05, target.SemiMajorAxis, home.Mu);
            } else if (target.Parent == home.Orbit.Parent) {
                transfer = Transfer (home.Orbit.SemiMajorAxis, target.SemiMajorAxis, target.Mu);
                double synodic = 1 / Math.Abs (1 / home.Orbit.Period - 1 / target.Period);
                if (back && double.IsFinite (synodic))
                    wait = (synodic - (stay.Seconds () + 2 * transfer) % synodic) % synodic;
            } else
                return new MissionLegs { Status = MissionLegsStatus.Infeasible };
            return new MissionLegs {
                Status = MissionLegsStatus.Ok,
                Out = new UniverseTime (AscentSeconds + transfer),
                Stay = stay,
                ReturnWait = new UniverseTime (wait),
                Back = new UniverseTime (back ? transfer + DescentSeconds : 0)
            };
        }
    }

    /// <summary>
    /// What is left of a mission's legs some time after launch.
    /// </summary>
    public static class MissionProgress
    {
        public static MissionLegs FromLaunch (ref MissionLegs legs, UniverseTime sinceLaunch)
        {
            if (legs.Status != MissionLegsStatus.Ok)
                return legs;
            double spent = Math.Max (0, sinceLaunch.Seconds ());
            UniverseTime Left (UniverseTime leg)
            {
                double used = Math.Min (spent, leg.Seconds ());
                spent -= used;
                return new UniverseTime (leg.Seconds () - used);
            }
            var left = new MissionLegs { Out = Left (legs.Out), Stay = Left (legs.Stay), ReturnWait = Left (legs.ReturnWait), Back = Left (legs.Back) };
            left.Status = left.Total > UniverseTime.Zero ? MissionLegsStatus.Planned : MissionLegsStatus.Complete;
            return left;
        }
    }

    public enum MissionSupplyVerdict
    {
        Unused,
        Enough,
        Short
    }

    /// <summary>
    /// Whether a zone's supplies last a mission.
    /// </summary>
    public struct ZoneMission
    {
        public MissionSupplyVerdict Verdict { get; internal set; }

        /// <summary>
        /// How long before the end of the mission the first supply runs out.
        /// </summary>
        public UniverseTime ShortBy { get; internal set; }

        public LifeSupportSupply FirstSupply { get; internal set; }

        public UniverseTime AirEnds { get; internal set; }

        public UniverseTime ScrubberEnds { get; internal set; }

        public UniverseTime WaterEnds { get; internal set; }

        public UniverseTime FoodEnds { get; internal set; }

        /// <summary>
        /// When the mission ends.
        /// </summary>
        public UniverseTime End { get; internal set; }
    }

    /// <summary>
    /// Checks the supplies of habitat zones against a mission.
    /// </summary>
    public static class MissionSupplies
    {
        /// <summary>
        /// Adds, for each zone in order, whether its forecast lasts the remaining legs.
        /// </summary>
        public static void Compute (PartTree tree, ReadOnlySpan<HabitatZone> zones, List<LifeSupportForecast> forecasts,
            ref MissionLegs legs, List<ZoneMission> missions)
        {
            var now = Universe.GetElapsedTime ();
            var end = now + legs.Total;
            foreach (var zone in zones) {
                var forecast = forecasts.FirstOrDefault (f => f.Zone == zone.Number);
                int planned = Enum.GetValues<MissionLeg> ().Max (leg => CrewPlan.GetKittens (zone, leg, forecast.Kittens));
                var first = forecast.FindLimitSupply ();
                var firstEnd = now + forecast.Remaining (first);
                var verdict = planned == 0 ? MissionSupplyVerdict.Unused
                    : firstEnd >= end ? MissionSupplyVerdict.Enough : MissionSupplyVerdict.Short;
                missions.Add (new ZoneMission {
                    Verdict = verdict,
                    ShortBy = verdict == MissionSupplyVerdict.Short ? end - firstEnd : UniverseTime.Zero,
                    FirstSupply = first,
                    AirEnds = now + forecast.AirRemaining,
                    ScrubberEnds = now + forecast.ScrubberRemaining,
                    WaterEnds = now + forecast.WaterRemaining,
                    FoodEnds = now + forecast.FoodRemaining,
                    End = end
                });
            }
        }
    }
}
