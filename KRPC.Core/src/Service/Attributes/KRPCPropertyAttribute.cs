using System;

namespace KRPC.Service.Attributes
{
    /// <summary>
    /// Marks a property of a service or a class as a pair of procedures, get_Name and set_Name,
    /// or a field of a struct.
    /// </summary>
    [AttributeUsage (AttributeTargets.Property)]
    public sealed class KRPCPropertyAttribute : Attribute
    {
        /// <summary>
        /// Whether the value may be null.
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

        /// <summary>
        /// The game scenes in which the property is available. Those of its class or service when
        /// not set.
        /// </summary>
        public GameScene GameScene { get; set; }
    }
}
