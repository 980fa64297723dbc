/*
 * Keeps deferred actions in a static queue and runs them in order on RunAll. Any action that
 * throws is logged and skipped, so the rest still run.
 */
using System;
using System.Collections.Generic;

namespace KRPC.KSA.Utils
{
    /// <summary>
    /// Queue of actions to run after a frame
    /// </summary>
    public static class AfterFrame
    {
        static readonly Queue<Action> actions = new Queue<Action> ();

        public static void Enqueue (Action action)
        {
            actions.Enqueue (action);
        }

        public static void RunAll ()
        {
            // Checks Count on every pass, so actions enqueued by a running action also run in the
            // same call.
            while (actions.Count > 0) {
                try {
                    actions.Dequeue () ();
                } catch (Exception e) {
                    KRPC.Utils.Logger.WriteLine ("After frame action failed: " + e, KRPC.Utils.Logger.Severity.Error);
                }
            }
        }
    }
}
