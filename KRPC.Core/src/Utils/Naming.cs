using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace KRPC.Utils
{
    /// <summary>
    /// Conversions from the PascalCase names of the mod APIs to the
    /// snake_case names of the kRPC API.
    /// </summary>
    internal static class Naming
    {
        // A number following a word, kept with it unless an acronym follows the
        // number, together with any lower case letters after the number.
        const string digits = @"(?:[0-9]+(?![0-9])(?![A-Z]+(?![a-z]))[a-z]*)?";

        /// <summary>
        /// Branches are tried in order, so the special acronyms and acronym plurals have to come
        /// before the general acronym and word branches. For example, "PartCGs" splits into "Part"
        /// and "CGs".
        /// </summary>
        static readonly Regex word = new Regex (
            // Acronyms UInt, ULong, SInt and FoV, so they don't split into U and Int.
            @"(?:UInt|ULong|SInt|FoV)(?![a-z])" + digits +
            // Plurals of acronyms (CGs), separate from acronyms.
            @"|[A-Z]{2,}s(?![a-z])" + digits +
            // Acronyms, which are a word on their own
            @"|[A-Z]+(?![a-z])" + digits +
            // Words, which may have an initial capital
            @"|[A-Z]?[a-z]+" + digits +
            // Numbers with a word attached to them (3rd), plain numbers (2)
            @"|[0-9]+(?:[A-Z]+(?![a-z])|[a-z]+)?" +
            // Anything else, like underscores and signs
            @"|.",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Words of a PascalCase name.
        /// </summary>
        static string[] Words (string name)
        {
            return word.Matches (name).Cast<Match> ().Select (x => x.Value).ToArray ();
        }

        /// <summary>
        /// The snake_case form of a PascalCase name, with each underscore in the name
        /// becoming a double underscore.
        /// </summary>
        public static string SnakeCase (string name)
        {
            // Each part between underscores is split into words on its own. For example,
            // "Max_Value" gives "max__value" and "UIntValue" gives "uint_value".
            return string.Join ("__", name.Split ('_').Select (part => string.Join ("_",
                Words (part).Select (x => x.ToLowerInvariant ()).ToArray ())).ToArray ());
        }

        /// <summary>
        /// The upper case snake_case form of a PascalCase name.
        /// </summary>
        public static string UpperSnakeCase (string name)
        {
            return SnakeCase (name).ToUpperInvariant ();
        }
    }
}
