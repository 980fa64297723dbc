using System.Diagnostics;

namespace KRPC.Utils
{
    /// <summary>
    /// Conversions between stopwatch ticks and time.
    /// </summary>
    public static class StopwatchExtensions
    {
        /// <summary>
        /// The number of stopwatch ticks in the given number of microseconds.
        /// </summary>
        public static long MicrosecondsToTicks (long microseconds)
        {
            return microseconds * Stopwatch.Frequency / 1000000L;
        }

        /// <summary>
        /// The time the stopwatch has measured, in seconds.
        /// </summary>
        public static double ElapsedSeconds (this Stopwatch stopwatch)
        {
            return (double)stopwatch.ElapsedTicks / Stopwatch.Frequency;
        }
    }
}
