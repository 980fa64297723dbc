using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace KRPC.Service
{
    /// <summary>
    /// Helpers for the types of procedure parameters and return values.
    /// </summary>
    public static class TypeUtils
    {
        /// <summary>
        /// The paths to the parts of a parameter's type that may be null: an empty path for the
        /// type itself, and a path of type argument indices for the parts of a generic type. A part
        /// may be null if it is a <see cref="Nullable{T}"/>, or a reference type annotated as
        /// nullable.
        /// </summary>
        public static IEnumerable<IList<Position>> GetNullablePaths (ParameterInfo parameter)
        {
            var info = new NullabilityInfoContext ().Create (parameter);
            return NullablePaths (parameter.ParameterType, info, new Position[0]);
        }

        static IEnumerable<IList<Position>> NullablePaths (Type type, NullabilityInfo info, Position[] path)
        {
            var underlying = Nullable.GetUnderlyingType (type);
            if (underlying != null || (!type.IsValueType && info != null && info.ReadState == NullabilityState.Nullable))
                yield return path;
            type = underlying ?? type;
            if (!type.IsGenericType)
                yield break;
            var arguments = type.GetGenericArguments ();
            // The annotations of a Nullable<T> describe T, so they line up with its arguments.
            var argumentInfos = info != null && info.GenericTypeArguments.Length == arguments.Length ? info.GenericTypeArguments : null;
            for (int i = 0; i < arguments.Length; i++) {
                var argumentPath = path.Concat (new [] { new Position (i) }).ToArray ();
                foreach (var nested in NullablePaths (arguments [i], argumentInfos == null ? null : argumentInfos [i], argumentPath))
                    yield return nested;
            }
        }
    }
}
