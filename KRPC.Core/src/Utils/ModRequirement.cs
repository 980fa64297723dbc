using System;
using System.Collections.Generic;
using System.Linq;

namespace KRPC.Utils
{
    /// <summary>
    /// A condition on what is installed for service functions on mods: one of several
    /// alternatives, each a group of integrations that must all be available and ready.
    /// </summary>
    public sealed class ModRequirement
    {
        /// <param name="alternatives">Groups of integrations, of which all integrations of one group are required.</param>
        internal ModRequirement (IList<IList<ModAPI>> alternatives)
        {
            Alternatives = alternatives;
        }

        /// <summary>
        /// Groups of integrations, of which all integrations of one group are required.
        /// </summary>
        public IList<IList<ModAPI>> Alternatives { get; private set; }

        /// <summary>
        /// Throws unless all integrations of an alternative are available and ready.
        /// </summary>
        public void Check ()
        {
            // A single integration reports its own CheckAvailable message.
            if (Alternatives.Count == 1 && Alternatives[0].Count == 1) {
                Alternatives[0][0].CheckAvailable ();
                return;
            }
            foreach (var alternative in Alternatives) {
                // NotReadyReason returns null for an unavailable integration, so IsAvailable has
                // to be tested as well.
                if (alternative.All (x => x.IsAvailable && x.NotReadyReason () == null))
                    return;
            }
            throw new InvalidOperationException (Message ());
        }

        /// <summary>
        /// The reasons the integrations of the alternatives aren't available or
        /// ready, the reason alone if that is the same throughout.
        /// </summary>
        string Message ()
        {
            // Distinct stops ToDictionary from throwing when an integration appears in several
            // alternatives.
            var problems = Alternatives.SelectMany (x => x).Distinct ()
                .ToDictionary (x => x, x => x.IsAvailable ? x.NotReadyReason () : x.Reason);
            var alternatives = Alternatives
                .Select (x => x.Where (y => problems[y] != null).ToList ()).ToList ();
            var options = string.Join (" or ", alternatives.Select (
                x => string.Join (" and ", x.Select (y => y.Name).ToArray ())).ToArray ());
            var missing = alternatives.SelectMany (x => x).Distinct ().ToList ();
            // This is true when every listed problem is about readiness, not availability.
            var installed = missing.All (x => x.IsAvailable);
            var reasons = missing.Select (x => problems[x]).Distinct ().ToList ();
            // For example, with [[A], [B, C]], A not installed and B not ready with "no vessel",
            // the result is "A or B is not available: A not installed; B not ready: no vessel".
            var reason = reasons.Count == 1 ?
                reasons [0] :
                string.Join ("; ", missing.Select (x => x.Name + (x.IsAvailable ? " not ready: " : " ") + problems[x]).ToArray ());
            return options + (alternatives.All (x => x.Count == 1) ? " is" : " are") +
                (installed ? " not ready: " : " not available: ") + reason;
        }
    }
}
