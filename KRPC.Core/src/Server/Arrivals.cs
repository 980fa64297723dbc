using System;
using System.Diagnostics;
using System.Threading;

namespace KRPC.Server
{
    /// <summary>
    /// Wakes the game thread when something arrives from a client: a connection, data, or the end
    /// of a client's data.
    /// </summary>
    public static class Arrivals
    {
        static readonly AutoResetEvent arrived = new AutoResetEvent (false);

        /// <summary>
        /// Something has arrived. Called from any thread; a call made before a wait is not lost.
        /// </summary>
        public static void Set ()
        {
            arrived.Set ();
        }

        /// <summary>
        /// Wait until something arrives, or until the stopwatch timestamp reaches the deadline.
        /// Returns whether something arrived.
        /// </summary>
        public static bool Wait (long deadline)
        {
            while (true) {
                long remaining = deadline - Stopwatch.GetTimestamp ();
                if (remaining <= 0)
                    return arrived.WaitOne (0);
                // Whole milliseconds are waited for; under one millisecond the wait polls, so the
                // deadline is not overshot.
                long milliseconds = remaining * 1000 / Stopwatch.Frequency;
                if (arrived.WaitOne ((int)Math.Min (milliseconds, int.MaxValue)))
                    return true;
                if (milliseconds == 0)
                    Thread.Yield ();
            }
        }
    }
}
