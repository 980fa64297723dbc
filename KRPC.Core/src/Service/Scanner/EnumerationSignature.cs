/*
 * Describes a service enumeration: its name, whether the enum type carries FlagsAttribute, and
 * each member name paired with its value as an int, all read by reflection from the enum type.
 */
using System;
using System.Collections.Generic;

namespace KRPC.Service.Scanner
{
    /// <summary>
    /// An enumeration of a service.
    /// </summary>
    public sealed class EnumerationSignature
    {
        internal EnumerationSignature (string name, Type underlyingType)
        {
            Name = name;
            Flags = underlyingType.IsDefined (typeof (FlagsAttribute), false);
            Values = new List<KeyValuePair<string, int>> ();
            // Each value goes through the invariant culture, so the number does not depend on the
            // thread's locale.
            foreach (var value in Enum.GetValues (underlyingType))
                Values.Add (new KeyValuePair<string, int> (Enum.GetName (underlyingType, value), Convert.ToInt32 (value, System.Globalization.CultureInfo.InvariantCulture)));
        }

        public string Name { get; private set; }

        public bool Flags { get; private set; }

        /// <summary>
        /// The names and values, in order of value.
        /// </summary>
        public IList<KeyValuePair<string, int>> Values { get; private set; }
    }
}
