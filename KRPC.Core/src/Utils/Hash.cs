/*
 * Immutable hash builder: Of starts at 17, and each field is combined as value*31 + its hash. For
 * example, Of(1).And(2) gives 17*31+1 = 528, then 528*31+2 = 16370. The result is used through
 * Value or the implicit int conversion.
 */
using System;
using System.Collections.Generic;

namespace KRPC.Utils {
    public struct Hash : IEquatable<Hash> {
        public static Hash Of<T> (T field) {
            return new Hash (seed).And (field);
        }

        public Hash And<T> (T field) {
            // The default comparer hashes null to 0. The multiplication wraps on overflow unless
            // the build enables checked arithmetic.
            return new Hash (value * multiplier + EqualityComparer<T>.Default.GetHashCode (field));
        }

        public int Value {
            get { return this.value; }
        }

        public static implicit operator int (Hash hash) {
            return hash.value;
        }

        #region IEquatable<Hash>

        /// <summary>
        /// Two hashes are equal exactly when their accumulated ints are equal.
        /// </summary>
        public bool Equals (Hash other) {
            return value == other.value;
        }

        public override bool Equals (Object obj) {
            return obj is Hash && Equals ((Hash)obj);
        }

        public override int GetHashCode () {
            return value;
        }

        public static bool operator == (Hash lhs, Hash rhs) {
            return lhs.Equals (rhs);
        }

        public static bool operator != (Hash lhs, Hash rhs) {
            return !lhs.Equals (rhs);
        }

        #endregion

        Hash (int value) {
            this.value = value;
        }

        readonly int value;

        const int seed = 17;
        const int multiplier = 31;
    }
}
