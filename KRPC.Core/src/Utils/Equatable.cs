/*
 * Base for reference types that supply a typed Equals and GetHashCode; it routes object.Equals and
 * the == and != operators through that typed Equals.
 */
using System;
namespace KRPC.Utils {
    public abstract class Equatable<T> : IEquatable<T> where T : class {
        public abstract bool Equals (T other);

        public abstract override int GetHashCode ();

        /// <summary>
        /// Sealed so derived types cannot make it disagree with the typed Equals; an object that is
        /// not a T compares unequal.
        /// </summary>
        public sealed override bool Equals(Object obj) {
            if ((object)this == obj)
                return true;

            if (obj == null)
                return false;

            var derived = obj as T;
            return derived != null && Equals(derived);
        }

        public static bool operator == (Equatable<T> lhs, Equatable<T> rhs) {
            // With either side null, Object.Equals is true only when both are null.
            if ((object)lhs == null || (object)rhs == null)
                return Object.Equals(lhs, rhs);
            if ((object)lhs == (object)rhs)
                return true;
            // rhs is statically an Equatable<T>, so this calls the sealed Equals(object), which
            // casts to T before the typed comparison.
            return lhs.Equals(rhs);
        }

        public static bool operator != (Equatable<T> lhs, Equatable<T> rhs) {
            if ((object)lhs == null || (object)rhs == null)
                return !Object.Equals(lhs, rhs);
            if ((object)lhs == (object)rhs)
                return false;
            return !lhs.Equals(rhs);
        }
    }
}
