using System;
using KRPC.Utils;

namespace KRPC
{
    /// <summary>
    /// Per-fixed-frame server time budget. With adaptive rate control off it sits permanently at the configured ceiling; with it on it is an AIMD controller over the measured window of fixed frames.
    /// </summary>
    internal sealed class FrameBudget
    {
        // The window holds 16 fixed frames and the mean is taken over the fastest 12.
        private const int windowFrames = 16;
        private const int keptFrames = 12;

        // Minimum number of measured fixed frames between two multiplicative decreases.
        private const int cutInterval = 8;

        // Additive part of the growth applied per frame.
        private static readonly long growthTicks = StopwatchExtensions.MicrosecondsToTicks(100);

        // Slack allowed on the target frame period.
        private const double targetTolerance = 0.02;

        // Never tighter than 1 ms per frame.
        private const uint floorMicroseconds = 1000;

        private readonly long[] periods = new long[windowFrames];
        private readonly long[] spents = new long[windowFrames];
        private readonly long[] sorted = new long[windowFrames];

        // Fixed frames since the last multiplicative decrease.
        private int sinceCut = cutInterval;

        public FrameBudget ()
        {
        }

        /// <summary>
        /// Ticks a fixed frame may spend; changes only when a fixed frame ends or the budget is reconfigured.
        /// </summary>
        public long Budget { get; private set; }

        /// <summary>
        /// Whether the budget is at its floor.
        /// </summary>
        public bool AtFloor {
            get { return Budget <= floor; }
        }

        // Per configuration, which changes only when the user reconfigures the server.
        private bool adaptive;
        private uint targetFrameRate;
        private uint maxTimePerFrame;
        private bool configured;
        private long max;
        private long floor;
        private long targetPeriod;
        private int frames;
        private int next;

        public void Configure (bool adaptiveRateControl, uint targetRate, uint maxMicroseconds)
        {
            // UI control bounds: at most one fixed frame per millisecond, and at least 100 microseconds for a frame.
            targetRate = Clamp (targetRate, 1, floorMicroseconds);
            maxMicroseconds = Clamp (maxMicroseconds, 100, 1000000);
            // Repeating an unchanged configuration keeps the window and the budget.
            if (configured && adaptive == adaptiveRateControl && targetFrameRate == targetRate && maxTimePerFrame == maxMicroseconds)
                return;
            configured = true;
            adaptive = adaptiveRateControl;
            targetFrameRate = targetRate;
            maxTimePerFrame = maxMicroseconds;
            max = StopwatchExtensions.MicrosecondsToTicks (maxMicroseconds);
            // With a ceiling below 1 ms the floor equals it, so the budget stays fixed and AtFloor
            // always holds.
            floor = StopwatchExtensions.MicrosecondsToTicks (Math.Min (floorMicroseconds, maxMicroseconds));
            // A rate of 50 gives 1.02/50 s, i.e. 20.4 ms in ticks.
            targetPeriod = (long)(System.Diagnostics.Stopwatch.Frequency * (1.0 + targetTolerance) / targetRate);
            frames = 0;
            next = 0;
            sinceCut = cutInterval;
            Budget = max;
        }

        static uint Clamp (uint value, uint min, uint max)
        {
            return Math.Max (min, Math.Min (max, value));
        }

        /// <summary>
        /// Ticks the current fixed frame may still spend; never less than the floor.
        /// </summary>
        public long Allowance (long spent)
        {
            // Even once spent exceeds the budget, the floor is still granted.
            return Math.Max (floor, Budget - spent);
        }

        public void FrameEnded (long period, long spent, bool bound, bool held)
        {
            if (!adaptive)
                return;

            // A held frame, or one without a measured period, is not measured.
            if (held || period <= 0)
                return;

            periods[next] = period;
            spents[next] = spent;
            next = (next + 1) % windowFrames;
            if (frames < windowFrames)
                frames++;
            if (sinceCut < cutInterval)
                sinceCut++;

            // Until the window fills, only the first frames slots hold data.
            Array.Copy (periods, sorted, frames);
            Array.Sort (sorted, 0, frames);
            // Keeps the fastest three quarters of the window, at least one frame: 16 frames use
            // 12, 3 use 2 and 1 uses 1. The slowest periods never count.
            int count = Math.Max (1, frames * keptFrames / windowFrames);
            long sum = 0;
            for (int i = 0; i < count; i++)
                sum += sorted[i];
            long mean = sum / count;

            if (mean > targetPeriod) {
                // A cut waits for a full window and for 8 measured frames after the previous cut.
                // The initial sinceCut lets the first full window cut at once.
                if (sinceCut < cutInterval || frames < windowFrames)
                    return;
                long totalSpent = 0;
                for (int i = 0; i < frames; i++)
                    totalSpent += spents[i];
                long meanSpent = totalSpent / frames;
                // Only decrease while the mean time spent is above the floor.
                if (meanSpent > floor) {
                    // Cuts by how far the mean period overshoots the target, and never rises above
                    // the current budget or drops below the floor. For example, 4 ms mean spent
                    // with a 1.5 ms overshoot gives 2.5 ms.
                    Budget = Math.Max (floor, Math.Min (Budget, meanSpent - (mean - targetPeriod)));
                    sinceCut = 0;
                }
            } else if (bound)
                Budget = Math.Min (max, Budget + Budget / 8 + growthTicks);
        }
    }
}
