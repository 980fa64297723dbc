// Stands in for the game's time and unit value types (UniverseTime, angles, distances, quantities).
using System;

namespace KSA
{
    /// <summary>
    /// Game time in seconds since the start of the universe.
    /// </summary>
    public readonly struct UniverseTime : IEquatable<UniverseTime>
    {
        readonly double seconds;

        public UniverseTime (double seconds)
        {
            this.seconds = seconds;
        }

        public double Seconds () => seconds;

        public static UniverseTime Zero => new (0);

        /// <summary>
        /// The time that never comes: "never" for events and "forever" for durations.
        /// </summary>
        public static UniverseTime EndOfTime => new (double.PositiveInfinity);

        public bool IsEndOfTime () => double.IsPositiveInfinity (seconds);

        public bool IsValid () => !double.IsNaN (seconds);

        public static explicit operator UniverseTime (double seconds) => new (seconds);

        public static UniverseTime operator + (UniverseTime a, UniverseTime b) => new (a.seconds + b.seconds);
        public static UniverseTime operator + (UniverseTime a, double b) => new (a.seconds + b);
        public static UniverseTime operator - (UniverseTime a, UniverseTime b) => new (a.seconds - b.seconds);
        public static bool operator < (UniverseTime a, UniverseTime b) => a.seconds < b.seconds;
        public static bool operator > (UniverseTime a, UniverseTime b) => a.seconds > b.seconds;
        public static bool operator <= (UniverseTime a, UniverseTime b) => a.seconds <= b.seconds;
        public static bool operator >= (UniverseTime a, UniverseTime b) => a.seconds >= b.seconds;
        public static bool operator == (UniverseTime a, UniverseTime b) => a.seconds == b.seconds;
        public static bool operator != (UniverseTime a, UniverseTime b) => a.seconds != b.seconds;
        public bool Equals (UniverseTime other) => seconds.Equals (other.seconds);
        public override bool Equals (object obj) => obj is UniverseTime other && Equals (other);
        public override int GetHashCode () => seconds.GetHashCode ();
        public override string ToString () => $"{seconds} s";
    }

    /// <summary>
    /// An angle along an orbit, from the periapsis, given in radians.
    /// </summary>
    public readonly struct TrueAnomaly
    {
        public double Radians { get; }

        public TrueAnomaly (double radians)
        {
            Radians = radians;
        }

        public double Degrees => Radians * (180 / Math.PI);
    }

    /// <summary>
    /// An angle result read in degrees.
    /// </summary>
    public readonly struct AngleValue
    {
        public double Degrees { get; }

        public AngleValue (double degrees)
        {
            Degrees = degrees;
        }

        public static AngleValue FromRadians (double radians) => new (radians * (180 / Math.PI));
    }

    /// <summary>
    /// A distance, stored in metres.
    /// </summary>
    public readonly struct DistanceValue
    {
        readonly double meters;

        public DistanceValue (double meters)
        {
            this.meters = meters;
        }

        public double InMeters () => meters;
    }

    /// <summary>
    /// A quantity in the game's SI unit for it (gray, gray per second, radians, …).
    /// </summary>
    public readonly struct UnitValue
    {
        readonly double value;

        public UnitValue (double value)
        {
            this.value = value;
        }

        public double Value () => value;

        public static UnitValue operator + (UnitValue a, UnitValue b) => new (a.value + b.value);
        public static UnitValue operator * (UnitValue a, double b) => new (a.value * b);
    }

    /// <summary>
    /// A single-precision quantity in the game's SI unit for it (joules, watts, …).
    /// </summary>
    public readonly struct UnitValueF
    {
        readonly float value;

        public UnitValueF (float value)
        {
            this.value = value;
        }

        public float Value () => value;
    }
}
