using System;
using System.Collections.Generic;
using System.Linq;

namespace KRPC.Server
{
    /// <summary>
    /// The web page origins allowed to talk to a server, given as a comma separated list of
    /// origins such as "http://localhost:8080", or "*" for any origin.
    /// </summary>
    public class AllowedOrigins
    {
        static readonly char[] separators = { ',', ' ', '\t' };

        readonly List<string> origins;

        /// <summary>
        /// Null or an empty list allows no origin.
        /// </summary>
        public AllowedOrigins (string allowed)
        {
            origins = Split (allowed).Select (Normalize).ToList ();
        }

        /// <summary>
        /// Whether the text is a list of origins, or "*".
        /// </summary>
        public static bool IsValid (string allowed)
        {
            return Split (allowed).All (x => Normalize (x) != null);
        }

        /// <summary>
        /// Whether no origin is allowed.
        /// </summary>
        public bool None {
            get { return origins.Count == 0; }
        }

        /// <summary>
        /// Whether a request from the given origin, as sent in an Origin header, is allowed.
        /// </summary>
        public bool Allows (string origin)
        {
            if (origins.Contains ("*"))
                return true;
            var normalized = Normalize (origin);
            return normalized != null && normalized != "*" && origins.Contains (normalized);
        }

        public override string ToString ()
        {
            return string.Join (", ", origins);
        }

        static IEnumerable<string> Split (string allowed)
        {
            return (allowed ?? string.Empty).Split (separators, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The origin as scheme://host[:port] in lower case, with a default port left out; null if
        /// it is not an origin.
        /// </summary>
        static string Normalize (string origin)
        {
            if (origin == "*")
                return origin;
            Uri uri;
            if (origin == null || !Uri.TryCreate (origin, UriKind.Absolute, out uri) || uri.Host.Length == 0 ||
                uri.PathAndQuery != "/" || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0 || origin.EndsWith ("/", StringComparison.Ordinal))
                return null;
            return uri.GetLeftPart (UriPartial.Authority).ToLowerInvariant ();
        }
    }
}
