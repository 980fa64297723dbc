using System;

namespace KRPC.Service.Attributes
{
    /// <summary>
    /// Marks a static method of a service as a procedure.
    /// </summary>
    [AttributeUsage (AttributeTargets.Method)]
    public sealed class KRPCProcedureAttribute : Attribute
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

        /// <summary>
        /// Whether the procedure is for the client libraries only: it is not streamed, nor offered
        /// over HTTP.
        /// </summary>
        public bool Internal { get; set; }
    }
}
