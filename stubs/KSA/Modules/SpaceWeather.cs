// Stands in for the game's space weather: a star's activity cycle, its active regions and coronal
// mass ejections (drawn from the star's seed slot by slot, more often at high activity), the
// alerts that forecast them (arrival, flash, strength; G and S levels) and geomagnetic storms.
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;

namespace KSA
{
    /// <summary>
    /// The space weather of a star.
    /// </summary>
    public class SpaceWeather
    {
        const double Year = 365.25 * 86400;

        public SpaceWeather ()
        {
            Cycle = new ActivityCycle (11 * Year);
            Eruptions = new EruptionHistory (this);
            SignificantEruptions = new SignificantEruptions ();
        }

        /// <summary>
        /// Seed of the star's eruptions.
        /// </summary>
        public int Seed { get; set; } = 1;

        /// <summary>
        /// Mean number of coronal mass ejections per day over a cycle.
        /// </summary>
        public double MeanCmesPerDay { get; set; } = 2;

        /// <summary>
        /// Speed of the quiet solar wind, in km/s.
        /// </summary>
        public double WindSpeedKilometersPerSecond { get; set; } = 400;

        public ActivityCycle Cycle { get; }

        /// <summary>
        /// The star's eruptions; null for a star that does not erupt.
        /// </summary>
        public object Eruptions { get; set; }

        public SignificantEruptions SignificantEruptions { get; }

        /// <summary>
        /// Activity from 0 at the cycle's minimum to 1 at its maximum.
        /// </summary>
        public double GetActivity (double seconds) => Cycle.GetActivity (seconds);

        public double GetCmesPerDay (double seconds) => MeanCmesPerDay * (0.2 + 1.6 * GetActivity (seconds));
    }

    /// <summary>
    /// The activity cycle of a star: a cosine from minimum at time 0.
    /// </summary>
    public class ActivityCycle
    {
        internal ActivityCycle (double period)
        {
            Period = period;
        }

        internal double Period { get; }

        internal double GetActivity (double seconds) => 0.5 - 0.5 * Math.Cos (2 * Math.PI * seconds / Period);

        /// <summary>
        /// Time until the activity turns (at the next maximum or minimum), and whether it rises.
        /// </summary>
        public double GetTimeToTurn (double seconds, out bool rising)
        {
            double phase = seconds - Math.Floor (seconds / Period) * Period;
            rising = phase < Period / 2;
            return rising ? Period / 2 - phase : Period - phase;
        }
    }

    /// <summary>
    /// A region of the star's surface that erupts.
    /// </summary>
    public readonly struct ActiveRegion
    {
        internal ActiveRegion (double longitude)
        {
            Longitude = longitude;
        }

        /// <summary>
        /// In radians.
        /// </summary>
        public double Longitude { get; }
    }

    /// <summary>
    /// A coronal mass ejection: when it left the star, how fast, which way and how strong.
    /// </summary>
    public readonly record struct Eruption (double Seconds, double Speed, double3 Direction, double Strength);

    /// <summary>
    /// The eruptions of a star, drawn slot by slot from its seed.
    /// </summary>
    public class EruptionHistory
    {
        /// <summary>
        /// Length of a slot, which holds at most one eruption, in s.
        /// </summary>
        internal const double Slot = 3 * 3600;
        const double Rotation = 27 * 86400;

        readonly SpaceWeather weather;

        internal EruptionHistory (SpaceWeather weather)
        {
            this.weather = weather;
        }

        /// <summary>
        /// A number in [0, 1) drawn from the seed, a slot and a draw.
        /// </summary>
        internal static double Draw (int seed, long slot, int draw)
        {
            ulong x = (ulong)seed * 0x9E3779B97F4A7C15UL ^ (ulong)slot * 0xBF58476D1CE4E5B9UL ^ (ulong)draw * 0x94D049BB133111EBUL;
            x ^= x >> 30;
            x *= 0xBF58476D1CE4E5B9UL;
            x ^= x >> 27;
            x *= 0x94D049BB133111EBUL;
            x ^= x >> 31;
            return (x >> 11) * (1.0 / (1UL << 53));
        }

        /// <summary>
        /// The eruptions between two times.
        /// </summary>
        internal IEnumerable<Eruption> Between (double from, double to)
        {
            for (long slot = (long)Math.Floor (from / Slot); slot * Slot <= to; slot++) {
                double start = slot * Slot;
                if (Draw (weather.Seed, slot, 0) >= weather.GetCmesPerDay (start) * Slot / 86400)
                    continue;
                double seconds = start + Draw (weather.Seed, slot, 1) * Slot;
                if (seconds < from || seconds > to)
                    continue;
                double longitude = 2 * Math.PI * Draw (weather.Seed, slot, 2);
                double latitude = (Draw (weather.Seed, slot, 3) - 0.5) * 0.5;
                var direction = new double3 (Math.Cos (latitude) * Math.Cos (longitude), Math.Cos (latitude) * Math.Sin (longitude), Math.Sin (latitude));
                double speed = 300 + 1700 * Math.Pow (Draw (weather.Seed, slot, 4), 2);
                double strength = 1 + 3 * Math.Pow (Draw (weather.Seed, slot, 5), 3);
                yield return new Eruption (seconds, speed, direction, strength);
            }
        }

        /// <summary>
        /// Fills the star's active regions now: more at high activity, redrawn every rotation.
        /// </summary>
        public static void GetRegions (SpaceWeather weather, double seconds, List<ActiveRegion> regions)
        {
            int count = (int)Math.Round (2 + 12 * weather.GetActivity (seconds));
            long rotation = (long)Math.Floor (seconds / Rotation);
            for (int i = 0; i < count; i++)
                regions.Add (new ActiveRegion (2 * Math.PI * Draw (weather.Seed, rotation, 100 + i)));
        }
    }

    /// <summary>
    /// The eruptions strong enough to matter, over the last days.
    /// </summary>
    public class SignificantEruptions
    {
        /// <summary>
        /// How far back eruptions are kept, in s.
        /// </summary>
        internal const double Window = 10 * 86400;

        internal SignificantEruptions ()
        {
        }

        public IEnumerable<Eruption> Update (SpaceWeather weather, double seconds) =>
            weather.Eruptions is EruptionHistory history
                ? history.Between (seconds - Window, seconds).Where (eruption => eruption.Strength >= 1.5)
                : Enumerable.Empty<Eruption> ();
    }

    /// <summary>
    /// Space weather alerts: the threat of an eruption to a place, and the storm scales.
    /// </summary>
    public static class SpaceWeatherAlerts
    {
        const double SpeedOfLight = 299792458;
        const double AstronomicalUnit = 1.496e11;

        /// <summary>
        /// When an eruption's shock arrives at a place, when its flash was seen there, and how
        /// strong it hits there.
        /// </summary>
        public readonly struct Threat
        {
            internal Threat (double arrivalSeconds, double flashSeconds, double spike)
            {
                ArrivalSeconds = arrivalSeconds;
                FlashSeconds = flashSeconds;
                Spike = spike;
            }

            public double ArrivalSeconds { get; }

            public double FlashSeconds { get; }

            public double Spike { get; }
        }

        /// <summary>
        /// The threat of an eruption of a star to a position: it travels at its speed and hits
        /// with its strength times the squared cosine of the angle off its direction.
        /// </summary>
        public static Threat GetThreat (StellarBody star, in Eruption eruption, double3 positionEcl)
        {
            var offset = positionEcl - star.GetPositionEcl ();
            double distance = offset.Length ();
            double cosine = double3.Dot (offset.NormalizeOrZero (), eruption.Direction);
            return new Threat (eruption.Seconds + distance / (eruption.Speed * 1000), eruption.Seconds + distance / SpeedOfLight,
                cosine > 0 ? eruption.Strength * cosine * cosine : 0);
        }

        /// <summary>
        /// The forecast arrival of an eruption and its uncertainty, which shrinks as the arrival
        /// nears.
        /// </summary>
        public static double ForecastArrival (SpaceWeather weather, Eruption eruption, double arrivalSeconds, double seconds, ref double band)
        {
            band = 0.2 * Math.Max (0, arrivalSeconds - Math.Max (seconds, eruption.Seconds));
            return arrivalSeconds;
        }

        /// <summary>
        /// Whether a distance from a star is within reach of its eruptions.
        /// </summary>
        public static bool IsWithinReach (double distance) => distance < 50 * AstronomicalUnit;

        /// <summary>
        /// The eruptions whose particles reach a position at a time, with their flux in pfu:
        /// from an hour after the flash, ten to the power of the spike, fading by e each day
        /// and with the square of the distance.
        /// </summary>
        internal static IEnumerable<(Eruption Eruption, double Flux)> Fluxes (double3 positionEcl, double seconds)
        {
            foreach (var star in Universe.Stars) {
                var weather = star.BodyTemplate?.SpaceWeather;
                double distance = (positionEcl - star.GetPositionEcl ()).Length ();
                if (weather == null || !IsWithinReach (distance))
                    continue;
                foreach (var eruption in weather.SignificantEruptions.Update (weather, seconds)) {
                    var threat = GetThreat (star, eruption, positionEcl);
                    double since = seconds - threat.FlashSeconds - 3600;
                    if (since < 0 || threat.Spike <= 0)
                        continue;
                    double scale = AstronomicalUnit * AstronomicalUnit / Math.Max (distance * distance, 1);
                    yield return (eruption, Math.Pow (10, threat.Spike) * Math.Exp (-since / 86400) * scale);
                }
            }
        }

        /// <summary>
        /// Proton flux at a position, in pfu.
        /// </summary>
        public static double ComputeStormFlux (double3 positionEcl, double seconds) =>
            Fluxes (positionEcl, seconds).Sum (term => term.Flux);

        static int Level (double value, params double [] thresholds) => thresholds.Count (threshold => value >= threshold);

        /// <summary>
        /// The geomagnetic storm level (G0 to G5) of a ring current (Dst in nT × 1e9).
        /// </summary>
        public static int GetGLevel (double ringCurrent) => Level (ringCurrent * 1e-9, 50, 100, 200, 350, 500);

        /// <summary>
        /// The radiation storm level (S0 to S5) of a proton flux in pfu.
        /// </summary>
        public static int GetSLevel (double flux) => Level (flux, 10, 100, 1e3, 1e4, 1e5);
    }

    /// <summary>
    /// A geomagnetic storm.
    /// </summary>
    public readonly struct Storm
    {
        internal Storm (double ringCurrent)
        {
            RingCurrent = ringCurrent;
        }

        /// <summary>
        /// Strength of the ring current: Dst in nT × 1e9.
        /// </summary>
        public double RingCurrent { get; }
    }

    /// <summary>
    /// The geomagnetic storms of bodies.
    /// </summary>
    public static class StormState
    {
        /// <summary>
        /// The storm at a body: each eruption whose shock has reached it adds 100 nT of Dst per
        /// unit of spike, fading by e each day; none under 1 nT.
        /// </summary>
        public static Storm? Get (Celestial body, double seconds)
        {
            double dst = 0;
            var position = body.GetPositionEcl ();
            foreach (var star in Universe.Stars) {
                var weather = star.BodyTemplate?.SpaceWeather;
                if (weather == null)
                    continue;
                foreach (var eruption in weather.SignificantEruptions.Update (weather, seconds)) {
                    var threat = SpaceWeatherAlerts.GetThreat (star, eruption, position);
                    if (threat.ArrivalSeconds <= seconds)
                        dst += 100 * threat.Spike * Math.Exp (-(seconds - threat.ArrivalSeconds) / 86400);
                }
            }
            return dst >= 1 ? new Storm (dst * 1e9) : null;
        }
    }
}
