using System;
using System.Collections.Generic;
using System.Linq;
using KRPC.KSA.UI;
using KRPC.Service;
using KRPC.Utils;
using KSA;

namespace KRPC.KSA
{
    /// <summary>
    /// Detects running a version of KSA other than the one kRPC was built for, and collects
    /// the RPCs that break on it.
    /// </summary>
    public static class GameCompatibility
    {
        // A set, so that each RPC is listed once, in order
        static readonly SortedSet<string> patchBreakages = new (StringComparer.Ordinal);

        // References of the mod, against a specific build of the game
        public static Version BuiltFor => typeof(GameCompatibility)
            .Assembly.GetReferencedAssemblies()
            .First(x => x.Name == "KSA").Version;

        /// <summary>
        /// Read from the loaded game assembly, while BuiltFor comes from the reference recorded at
        /// build time; the two differ after a game update.
        /// </summary>
        public static Version Running => typeof(global::KSA.Universe).Assembly.GetName().Version;

        /// <summary>
        /// Logs and returns the RPCs broken by the running version of KSA.
        /// </summary>
        public static IList<string> FindBreakages()
        {
            var broken = BrokenProcedures.Find();
            if (broken.Count > 0)
                Logger.WriteLine($"RPCs broken by KSA {Running}:\n  " + string.Join("\n  ", broken.Select(x => $"{x.Key}: {x.Value}")));
            // Only the RPC names are returned; the reasons go to the log.
            return broken.Select(x => x.Key).ToList();
        }

        /// <summary>
        /// A sorted copy, so callers cannot change the set.
        /// </summary>
        public static IList<string> PatchBreakages => patchBreakages.ToList();

        public static void PatchFailed(string patch, string error, params string[] rpcs)
        {
            Logger.WriteLine($"Failed to patch {patch}, needed by {string.Join(", ", rpcs)}: {error}", Logger.Severity.Error);
            foreach (var rpc in rpcs) patchBreakages.Add(rpc);
        }
    }
}
