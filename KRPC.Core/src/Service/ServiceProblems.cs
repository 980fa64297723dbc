using System.Collections.Generic;
using System.Linq;
using KRPC.Utils;
using System;
using System.Security.Cryptography;
using System.Text;

namespace KRPC.Service
{
    /// <summary>
    /// Get problems that occured while loading kRPC services.
    /// </summary>
    public static class ServiceProblems
    {
        /// <summary>
        /// Loads all of the services. Returns <c>true</c> on success and
        /// <c>false</c> if the services failed to load.
        /// </summary>
        public static bool Load ()
        {
            // A failure is cached. Later calls return false without retrying Services.Init.
            if (Failure != null)
                return false;
            try {
                Services.Init ();
                return true;
            } catch (Exception e) {
                // Once Failure is set, Errors and Warnings return empty lists and no longer read
                // Services.Instance.
                Failure = e;
                Logger.WriteLine ("kRPC is disabled, as its services failed to load: " + e, Logger.Severity.Error);
                return false;
            }
        }

        /// <summary>
        /// The exception that occured during service loading.
        /// Returns <c>null</c> if no such exception has occurred or the services are not yet loaded.
        /// </summary>
        public static Exception Failure {
            get; private set;
        }

        /// <summary>
        /// The error messages generated from loading the services. Read-only.
        /// This will fail if the services are not yet loaded.
        /// </summary>
        public static IList<string> Errors {
            get {
                if (Failure != null)
                    return new List<string> ().AsReadOnly ();
                return Services.Instance.Errors;
            }
        }

        /// <summary>
        /// The warnings generated from loading the services. Read-only.
        /// This will fail if the services are not yet loaded.
        /// </summary>
        public static IList<string> Warnings {
            get {
                if (Failure != null)
                    return new List<string> ().AsReadOnly ();
                return Services.Instance.Warnings;
            }
        }

        /// <summary>
        /// The mods that are checked for support in kRPC.
        /// </summary>
        public static IList<ModAPI> Mods {
            get { return mods; }
            // Clearing both caches makes Categories and Digest rebuild from the new list on the
            // next read.
            internal set {
                mods = value;
                categories = null;
                digest = null;
            }
        }
        static IList<ModAPI> mods = new List<ModAPI>().AsReadOnly();

        static readonly List<ProblemCategory> added = new List<ProblemCategory>();

        /// <summary>
        /// Adds an additional problem category to the problem list.
        /// </summary>
        public static void Add (ProblemCategory category)
        {
            // Duplicates are kept. The caches are cleared so that the new category appears in the
            // report.
            added.Add (category);
            categories = null;
            digest = null;
        }

        /// <summary>
        /// The problem report, split into problem categories and read-only.
        /// </summary>
        public static IList<ProblemCategory> Categories {
            get {
                // The cache is reset only by the Mods setter and Add. Later changes to Errors or
                // Warnings do not show up until one of those runs.
                if (categories == null)
                    categories = GetCategories (
                        Failure,
                        Errors,
                        Warnings,
                        from x in Mods where !x.IsAvailable select x.Name + ": " + x.Reason,
                        added);
                return categories;
            }
        }
        static IList<ProblemCategory> categories;

        /// <summary>
        /// The problem report digest, a hash that is unique to the contents of the problem report.
        /// </summary>
        public static string Digest {
            get {
                // An empty report yields null, which also marks "not computed", so it is
                // recomputed on every read.
                if (digest == null)
                    digest = GetDigest (Categories);
                return digest;
            }
        }
        static string digest;

        /// <summary>
        /// The report order is fixed: the failure, errors grouped by service, then warnings,
        /// disabled mods, and finally the other categories that have at least one line.
        /// </summary>
        internal static IList<ProblemCategory> GetCategories (Exception failure, IEnumerable<string> errors, IEnumerable<string> warnings, IEnumerable<string> mods, IEnumerable<ProblemCategory> others)
        {
            var categories = new List<ProblemCategory> ();

            // Add failure error
            if (failure != null)
                categories.Add (new ProblemCategory (
                    "kRPC is disabled, as its services failed to load",
                    new [] { failure.Message }));

            // Add error categories
            var groups = errors.Select (Split).GroupBy (x => x.Key).OrderBy (g => g.Key.Length == 0).ThenBy (g => g.Key, StringComparer.Ordinal);
            // OrderBy on an empty key puts the named services first (false sorts before true) and
            // "Other errors" last. Ordinal sorting keeps the order, and so the digest, independent
            // of culture.
            foreach (var group in groups) {
                var categoryTitle = group.Key.Length > 0 ? "Disabled members of " + group.Key : "Other errors";
                categories.Add (new ProblemCategory (categoryTitle, group.Select (x => x.Value).OrderBy (x => x, StringComparer.Ordinal).ToList ()));
            }

            // Add warning category
            var warningList = warnings.OrderBy (x => x, StringComparer.Ordinal).ToList ();
            if (warningList.Count > 0)
                categories.Add (new ProblemCategory ("Warnings", warningList));

            // Add mod category
            var modList = mods.OrderBy (x => x, StringComparer.Ordinal).ToList ();
            if (modList.Count > 0)
                categories.Add (new ProblemCategory ("Disabled mod support", modList));

            // Add other categories
            categories.AddRange (from x in others where x.Lines.Count > 0 select x);

            return categories.AsReadOnly ();
        }

        internal static string GetDigest (IList<ProblemCategory> categories)
        {
            if (categories.Count == 0)
                return null;
            // Titles and lines are joined in order with "\n", so any change to the text or the
            // order changes the digest. For example, ("Warnings", ["a", "b"]) gives
            // "Warnings\na\nb".
            var text = string.Join ("\n", (from x in categories from y in (new [] { x.Title }).Concat (x.Lines) select y).ToArray ());
            using (var sha256 = SHA256.Create ()) {
                var hashBytes = sha256.ComputeHash (Encoding.UTF8.GetBytes (text));
                // 32 hash bytes become 64 uppercase hex characters once the dashes are removed.
                return BitConverter.ToString (hashBytes).Replace ("-", string.Empty);
            }
        }

        static KeyValuePair<string, string> Split (string problem)
        {
            // "In service S, P: msg" gives ("S", "P: msg"), and "In service S: msg" gives ("S",
            // "msg"). Any other text goes under an empty key unchanged. Only the first ", "
            // splits, so a procedure part may contain commas.
            var split = problem.IndexOf (": ", StringComparison.Ordinal);
            if (!problem.StartsWith ("In service ", StringComparison.Ordinal) || split < 0)
                return new KeyValuePair<string, string> (string.Empty, problem);
            var serviceAndProcedure = problem.Substring ("In service ".Length, split - "In service ".Length).Split (new [] { ", " }, 2, StringSplitOptions.None);
            var suffix = problem.Substring (split + 2);
            if (serviceAndProcedure.Length > 1)
                suffix = serviceAndProcedure [1] + ": " + suffix;
            return new KeyValuePair<string, string> (serviceAndProcedure [0], suffix);
        }
    }

    /// <summary>
    /// A category of problem with its lines of description.
    /// </summary>
    public sealed class ProblemCategory
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="ProblemCategory"/> class with the given title and lines.
        /// </summary>
        public ProblemCategory (string title, IList<string> lines)
        {
            Title = title;
            Lines = lines;
        }

        /// <summary>
        /// The title of the category.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// The lines describing problems in the category.
        /// </summary>
        public IList<string> Lines { get; private set; }
    }
}
