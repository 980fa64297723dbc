using System;

namespace KRPC.Service.Attributes
{
    /// <summary>
    /// Marks an enumeration that is passed to and from clients.
    /// </summary>
    [AttributeUsage (AttributeTargets.Enum)]
    public sealed class KRPCEnumAttribute : Attribute
    {
        /// <summary>
        /// The name of the service the enumeration belongs to.
        /// </summary>
        public string Service { get; set; }
    }
}
