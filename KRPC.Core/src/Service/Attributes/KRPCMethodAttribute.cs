using System;

namespace KRPC.Service.Attributes
{
    /// <summary>
    /// Marks a method of a class as a procedure. An instance method takes the instance as its
    /// first parameter; a static one is named Class_static_Method.
    /// </summary>
    [AttributeUsage (AttributeTargets.Method)]
    public sealed class KRPCMethodAttribute : Attribute
    {
        /// <summary>
        /// Whether the return value may be null.
        /// </summary>
        public bool Nullable {
            get { return nullable ?? false; }
            set { nullable = value; }
        }
        bool? nullable;

        /// <summary>
        /// The nullability given, or null if none is given and the type decides.
        /// </summary>
        internal bool? NullableSet {
            get { return nullable; }
        }
    }
}
