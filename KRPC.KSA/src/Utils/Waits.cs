using System;
using KRPC.Service;

namespace KRPC.KSA.Utils
{
    static class Waits
    {
        /// <summary>
        /// Wait for a condition to become true. Yields until then
        /// </summary>
        public static void Until (Func<bool> condition, int updates = 10)
        {
            // After the given number of updates it returns even if the condition is still false,
            // without an error.
            if (updates > 0 && !condition ())
                throw new YieldException<Action> (() => Until (condition, updates - 1));
        }
    }
}
