// Stands in for the game's kittens: the roster with each kitten's condition, missions and
// radiation dose, and kittens on EVA (small vehicles of their own).
using System;
using System.Collections.Generic;
using System.Linq;

namespace KSA
{
    public enum DeathCause
    {
        Unknown,
        NoOxygen,
        NoScrubber,
        NoWater,
        NoFood,
        Radiation,
        GroundImpact,
        OceanImpact,
        Collision,
        ExcessiveGForce,
        AerodynamicForces,
        HydrodynamicForces,
        Fall,
        Abandoned
    }

    public enum KittenCondition
    {
        Healthy,
        Warning,
        Degraded,
        Incapacitated,
        Dead
    }

    public enum LocomotionMode
    {
        MMU,
        Grounded,
        Airborne,
        Tumbling,
        Righting,
        Ladder,
        Swimming
    }

    /// <summary>
    /// How long a kitten has gone without each life-support supply, and the condition that
    /// follows: each supply has the times without it at which the kitten reaches Warning,
    /// Degraded, Incapacitated and Dead.
    /// </summary>
    public class KittenConditionState
    {
        static readonly double[][] rungSeconds = {
            new double[] { 60, 300, 600, 900 },
            new double[] { 600, 3600, 7200, 14400 },
            new double[] { 86400, 2 * 86400, 3 * 86400, 4 * 86400 },
            new double[] { 3 * 86400, 7 * 86400, 14 * 86400, 21 * 86400 }
        };

        readonly UniverseTime[] without = Enumerable.Repeat (UniverseTime.EndOfTime, 4).ToArray ();

        /// <summary>
        /// The supply ran out at a time (end of time: it is supplied).
        /// </summary>
        public void SetWithoutSince (LifeSupportSupply supply, UniverseTime since) => without[(int)supply] = since;

        public UniverseTime GetTimeWithout (LifeSupportSupply supply, UniverseTime now)
        {
            var since = without[(int)supply];
            return since.IsEndOfTime () || since > now ? UniverseTime.Zero : now - since;
        }

        public KittenCondition GetRung (LifeSupportSupply supply, UniverseTime now)
        {
            double seconds = GetTimeWithout (supply, now).Seconds ();
            return (KittenCondition)rungSeconds[(int)supply].Count (x => seconds >= x);
        }

        public UniverseTime GetTimeToNextRung (LifeSupportSupply supply, UniverseTime now, out KittenCondition next)
        {
            var rung = GetRung (supply, now);
            next = rung == KittenCondition.Dead ? rung : rung + 1;
            if (rung == KittenCondition.Dead || without[(int)supply].IsEndOfTime ())
                return UniverseTime.EndOfTime;
            return new UniverseTime (rungSeconds[(int)supply][(int)rung] - GetTimeWithout (supply, now).Seconds ());
        }

        public KittenCondition GetWorstRung (UniverseTime now, out LifeSupportSupply supply)
        {
            supply = default;
            var worst = KittenCondition.Healthy;
            for (int i = 0; i < without.Length; i++) {
                var rung = GetRung ((LifeSupportSupply)i, now);
                if (rung > worst) {
                    worst = rung;
                    supply = (LifeSupportSupply)i;
                }
            }
            return worst;
        }

        public bool IsIncapacitated (UniverseTime now) => GetWorstRung (now, out _) >= KittenCondition.Incapacitated;
    }

    /// <summary>
    /// A kitten of the roster. The acute radiation dose builds up at the dose rate and heals
    /// exponentially (half-life 14 days); 1 Gy acute brings radiation sickness, 6 Gy is lethal.
    /// </summary>
    public class KittenRosterEntryData
    {
        public const double SicknessDoseGy = 1;
        public const double LethalDoseGy = 6;
        static readonly double healRate = Math.Log (2) / (14 * 86400);

        double acuteDoseGy;
        double lifetimeDoseGy;
        double doseRateGyPerSecond;
        UniverseTime doseTime;

        public KittenRosterEntryData (string name)
        {
            Name = name;
            NameHash = KeyHash.Of (name);
        }

        public string Name { get; }
        public KeyHash NameHash { get; }
        public bool Kia { get; set; }
        public DeathCause CauseOfDeath { get; set; }
        public bool Retired { get; set; }
        public KittenConditionState Condition { get; } = new ();
        public int MissionCount { get; set; }

        /// <summary>
        /// Seconds spent on finished missions.
        /// </summary>
        public double TotalMissionTime { get; set; }
        public bool AssignedToVehicle { get; set; }
        public UniverseTime CurrentMissionStartTime { get; set; } = new (double.NaN);
        public DistanceValue TravelledMeters { get; set; }
        public DistanceValue FastestSpeed { get; set; }

        /// <summary>
        /// Sets the dose rate (Gy/s) from now on, keeping the dose taken so far.
        /// </summary>
        public void SetDoseRate (double gyPerSecond, UniverseTime now)
        {
            acuteDoseGy = AcuteAt (now);
            lifetimeDoseGy += doseRateGyPerSecond * Math.Max (0, (now - doseTime).Seconds ());
            doseTime = now;
            doseRateGyPerSecond = gyPerSecond;
        }

        double AcuteAt (UniverseTime time)
        {
            double dt = Math.Max (0, (time - doseTime).Seconds ());
            double decay = Math.Exp (-healRate * dt);
            return acuteDoseGy * decay + doseRateGyPerSecond / healRate * (1 - decay);
        }

        public UnitValue GetAcuteDose (UniverseTime now) => new (AcuteAt (now));

        public UnitValue LifetimeDose =>
            new (lifetimeDoseGy + doseRateGyPerSecond * Math.Max (0, (Universe.GetElapsedTime () - doseTime).Seconds ()));

        public UnitValue DoseRate => new (doseRateGyPerSecond);

        public UniverseTime RadiationSicknessAt => TimeOfAcuteDose (SicknessDoseGy);
        public UniverseTime LethalDoseAt => TimeOfAcuteDose (LethalDoseGy);

        /// <summary>
        /// When the acute dose reaches a level at the present rate (now if reached, end of time if
        /// never).
        /// </summary>
        UniverseTime TimeOfAcuteDose (double level)
        {
            var now = Universe.GetElapsedTime ();
            double dose = AcuteAt (now), limit = doseRateGyPerSecond / healRate;
            if (dose >= level)
                return now;
            if (limit <= level)
                return UniverseTime.EndOfTime;
            return now + Math.Log ((limit - dose) / (limit - level)) / healRate;
        }

        public bool HasRadiationSickness (UniverseTime now) => AcuteAt (now) >= SicknessDoseGy;

        /// <summary>
        /// Seconds until the acute dose heals below the sickness level (infinite if it never will).
        /// </summary>
        public double GetRecoveryTime (UniverseTime now)
        {
            double dose = AcuteAt (now), limit = doseRateGyPerSecond / healRate;
            if (dose < SicknessDoseGy)
                return 0;
            if (limit >= SicknessDoseGy)
                return double.PositiveInfinity;
            return Math.Log ((dose - limit) / (SicknessDoseGy - limit)) / healRate;
        }

        /// <summary>
        /// Seconds until the kitten may fly: dead or incapacitated kittens never, others once
        /// recovered from radiation sickness.
        /// </summary>
        public double GetTimeUntilFitToFly (UniverseTime now) =>
            Kia || Condition.IsIncapacitated (now) ? double.PositiveInfinity : GetRecoveryTime (now);
    }

    /// <summary>
    /// The kittens of the universe.
    /// </summary>
    public class KittenRoster
    {
        public List<KittenRosterEntryData> Kittens { get; } = new ();

        public KittenRosterEntryData Find (string name) => Kittens.FirstOrDefault (x => x.Name == name);

        public KittenRosterEntryData Find (KeyHash hash) => Kittens.FirstOrDefault (x => x.NameHash == hash);
    }

    public readonly struct LocomotionState
    {
        public LocomotionState (LocomotionMode mode)
        {
            Mode = mode;
        }

        public LocomotionMode Mode { get; }
    }

    /// <summary>
    /// A kitten outside a vehicle: a one-part vehicle whose id is the kitten's name.
    /// </summary>
    public partial class KittenEva : Vehicle
    {
        public KittenEva (string name, Orbit orbit) : base (name, PartTree.Build (new[] { ("kitten", -1) }), orbit)
        {
        }

        /// <summary>
        /// Walking on the ground, swimming in the ocean, else flying with its manoeuvring unit.
        /// </summary>
        public LocomotionState LocomotionState => new (Situation switch {
            Situation.Landed => LocomotionMode.Grounded,
            Situation.Floating => LocomotionMode.Swimming,
            _ => LocomotionMode.MMU
        });
    }
}
