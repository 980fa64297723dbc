/*
 * Tests the rate control that shares each frame between the game and client calls. Presets set the
 * target frame rate, the time per frame and the call wait. FrameBudget shrinks and grows the time
 * allowed per frame from measured frames. CallWait decides how long to keep a frame open for a
 * client's next request. These two types are driven directly through the Internal helper by name,
 * so their arithmetic is checked with exact tick values.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using KRPC.Utils;
using Xunit;

namespace KRPC.Tests
{
    public class RateControlTests
    {
        static long T (long microseconds)
        {
            // All durations below are given in microseconds and converted to stopwatch ticks, so
            // the expected values match the types' own units.
            return StopwatchExtensions.MicrosecondsToTicks (microseconds);
        }

        /// <summary>
        /// The frames that pass while a client makes calls one after the other.
        /// </summary>
        static int FramesFor (Running server, Client client, int calls)
        {
            var start = Volatile.Read (ref server.Frames);
            for (int i = 0; i < calls; i++)
                Assert.Null (client.Call ("CoreTest", "get_Value").Results [0].Error);
            return Volatile.Read (ref server.Frames) - start;
        }

        [Fact]
        public void CallWaitKeepsTheFrameOpenForTheClientsNextRequest ()
        {
            using (new KeptSettings ())
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                var preset = Configuration.Presets.Single (x => x.Name == "Clients first");
                preset.Apply (Configuration.Instance);
                Assert.Same (preset, Configuration.Instance.CurrentPreset);
                // The first five calls only settle the wait's measurements; their frame count is
                // not checked.
                FramesFor (server, client, 5);
                // With the wait holding frames open, 30 back-to-back calls fit in fewer than 15
                // frames, so on average more than two calls are served per frame.
                Assert.True (FramesFor (server, client, 30) < 15);
            }
        }

        [Fact]
        public void PresetsSetOnlyTheRateAndNoneIsCurrentForOtherSettings ()
        {
            using (new KeptSettings ()) {
                var configuration = Configuration.Instance;
                configuration.AdaptiveRateControl = false;
                // The presets are listed in this fixed order.
                Assert.Equal (new [] { "Game first", "Balanced", "Clients first" }, Configuration.Presets.Select (x => x.Name));
                foreach (var preset in Configuration.Presets) {
                    preset.Apply (configuration);
                    Assert.Same (preset, configuration.CurrentPreset);
                    Assert.Equal (preset.TargetFrameRate, configuration.TargetFrameRate);
                    Assert.Equal (preset.MaxTimePerFrame, configuration.MaxTimePerFrame);
                    Assert.Equal (preset.MaxCallWait, configuration.MaxCallWait);
                    // Applying a preset leaves AdaptiveRateControl as it was.
                    Assert.False (configuration.AdaptiveRateControl);
                }
                // Changing any rate value away from the preset's makes no preset current.
                configuration.MaxCallWait = 1;
                Assert.Null (configuration.CurrentPreset);
            }
        }

        static Internal Budget (bool adaptive, uint rate, uint maxMicroseconds)
        {
            var budget = new Internal ("KRPC.FrameBudget");
            budget.Run ("Configure", adaptive, rate, maxMicroseconds);
            return budget;
        }

        static void Frames (Internal budget, int count, long period, long spent, bool bound = false, bool held = false)
        {
            for (int i = 0; i < count; i++)
                budget.Run ("FrameEnded", period, spent, bound, held);
        }

        [Fact]
        public void AdaptiveBudgetIsCutAfterAWindowOfSlowFramesAndGrowsBackWhenBound ()
        {
            var budget = Budget (true, 50, 10000);
            // Fifteen frames of 25 ms, with 8 ms spent on calls, do not change the budget; the cut
            // comes only on the sixteenth frame.
            Frames (budget, 15, T (25000), T (8000));
            Assert.Equal (T (10000), budget.Get<long> ("Budget"));
            Frames (budget, 1, T (25000), T (8000));
            // The target period is the frame period at 50 frames per second with 2% slack, 20.4
            // ms.
            var target = (long)(Stopwatch.Frequency * 1.02 / 50);
            // The overrun of 25 − 20.4 = 4.6 ms is taken out of the 8 ms spent, giving a budget of
            // 3.4 ms.
            var cut = T (8000) - (T (25000) - target);
            Assert.Equal (cut, budget.Get<long> ("Budget"));
            // Core configures the budget every frame; an unchanged configuration keeps the cut.
            budget.Run ("Configure", true, 50u, 10000u);
            Assert.Equal (cut, budget.Get<long> ("Budget"));
            Frames (budget, 16, T (10000), T (1000));
            // Fast frames that were not bound by the budget do not grow it.
            Assert.Equal (cut, budget.Get<long> ("Budget"));
            Frames (budget, 1, T (10000), T (1000), bound: true);
            // A bound frame grows the budget by an eighth plus 100 us: 3400 + 425 + 100 = 3925 us.
            Assert.Equal (cut + cut / 8 + T (100), budget.Get<long> ("Budget"));
            Frames (budget, 30, T (10000), T (1000), bound: true);
            // Growth stops at the configured 10 ms maximum.
            Assert.Equal (T (10000), budget.Get<long> ("Budget"));
        }

        [Fact]
        public void HeldFramesAreNotMeasuredAndAFixedBudgetKeepsItsFloor ()
        {
            var adaptive = Budget (true, 50, 10000);
            // Held frames are slow but are not measured, and frames with a zero period do not cut
            // the budget either.
            Frames (adaptive, 32, T (25000), T (8000), held: true);
            Frames (adaptive, 32, 0, T (8000));
            Assert.Equal (T (10000), adaptive.Get<long> ("Budget"));
            var fixedBudget = Budget (false, 50, 10000);
            Frames (fixedBudget, 32, T (25000), T (8000));
            Assert.Equal (T (10000), fixedBudget.Get<long> ("Budget"));
            // The allowance is the budget less the time already spent: 10 ms − 2 ms = 8 ms.
            Assert.Equal (T (8000), fixedBudget.Run ("Allowance", T (2000)));
            // After 20 ms the allowance does not drop below 1 ms.
            Assert.Equal (T (1000), fixedBudget.Run ("Allowance", T (20000)));
            var small = Budget (false, 50, 500);
            // With a 500 us maximum, the allowance after 2 ms is the full 500 us, not the 1 ms
            // floor.
            Assert.Equal (T (500), small.Run ("Allowance", T (2000)));
        }

        static long Deadline (Internal wait, long now, long budget, long maxCallWait, out bool limited)
        {
            object[] arguments;
            // The out parameter comes back in the argument array, so its fourth entry is read
            // after the call as the limited flag.
            var deadline = (long)wait.Run ("Deadline", new object[] { now, budget, maxCallWait, false }, out arguments);
            limited = (bool)arguments [3];
            return deadline;
        }

        [Fact]
        public void CallWaitWaitsForTheExpectedGapPaddedAndNotForALateClient ()
        {
            var wait = new Internal ("KRPC.CallWait");
            bool limited;
            long now = T (1000000);
            // Before any response has been sent there is nothing to wait for, so the deadline is
            // 0.
            Assert.Equal (0, Deadline (wait, now, T (20000), T (5000), out limited));
            // With no turn-around known, a gap of 1 ms is expected, padded by a quarter and 100 us.
            wait.Run ("ResponseSent", now);
            // 1000 + 250 + 100 = 1350 us after the response.
            var deadline = now + T (1000) + T (1000) / 4 + T (100);
            Assert.Equal (deadline, Deadline (wait, now, T (20000), T (5000), out limited));
            // The deadline is fixed by the response time, so asking later gives the same value.
            Assert.Equal (deadline, Deadline (wait, now + T (500), T (20000), T (5000), out limited));
            // At the deadline itself no further wait is given.
            Assert.Equal (0, Deadline (wait, deadline, T (20000), T (5000), out limited));
            Assert.False (limited);
            // A turn-around of 200 us is recorded; a wait is never shorter than 1 ms.
            wait.Run ("RequestArrived", now + T (200));
            now += T (100000);
            wait.Run ("ResponseSent", now);
            // A 200 us turn-around padded to 350 us is raised to the 1 ms minimum.
            Assert.Equal (now + T (1000), Deadline (wait, now, T (20000), T (5000), out limited));
            // A client later than its turn-around is not waited for.
            wait.Run ("RequestArrived", now + T (200));
            now += T (100000);
            wait.Run ("ResponseSent", now);
            // At 300 us the client is already past its 200 us turn-around, so no wait is given.
            Assert.Equal (0, Deadline (wait, now + T (300), T (20000), T (5000), out limited));
            // No wait beyond MaxCallWait.
            now += T (100000);
            wait.Run ("ResponseSent", now);
            // A zero MaxCallWait gives no wait and does not count as limited.
            Assert.Equal (0, Deadline (wait, now, T (20000), 0, out limited));
            Assert.False (limited);
        }

        [Fact]
        public void CallWaitSaysWhenTheBudgetRatherThanMaxCallWaitCutTheWait ()
        {
            bool limited;
            long now = T (1000000);
            var byBudget = new Internal ("KRPC.CallWait");
            byBudget.Run ("ResponseSent", now);
            Assert.Equal (0, Deadline (byBudget, now, T (500), T (5000), out limited));
            // The 1350 us wait does not fit a 500 us budget, so the wait is dropped and limited is
            // set.
            Assert.True (limited);
            var byMaxCallWait = new Internal ("KRPC.CallWait");
            byMaxCallWait.Run ("ResponseSent", now);
            // The same wait cut by a 500 us MaxCallWait is dropped too, but limited stays false.
            Assert.Equal (0, Deadline (byMaxCallWait, now, T (20000), T (500), out limited));
            Assert.False (limited);
        }
    }
}
