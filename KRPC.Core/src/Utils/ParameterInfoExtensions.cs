using System;
using System.Reflection;

namespace KRPC.Utils
{
    /// <summary>
    /// Attribute lookups on method parameters.
    /// </summary>
    public static class ParameterInfoExtensions
    {
        /// <summary>
        /// Whether the parameter has an attribute of type T.
        /// </summary>
        public static bool HasAttribute<T> (this ParameterInfo parameter) where T : Attribute
        {
            return parameter.IsDefined (typeof (T), false);
        }

        /// <summary>
        /// The parameter's attribute of type T, or null if it has none.
        /// </summary>
        public static T GetAttribute<T> (this ParameterInfo parameter) where T : Attribute
        {
            return (T)Attribute.GetCustomAttribute (parameter, typeof (T), false);
        }
    }
}
