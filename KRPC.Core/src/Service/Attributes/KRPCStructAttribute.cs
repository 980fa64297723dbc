using System;

namespace KRPC.Service.Attributes
{
    /// <summary>
    /// Marks a struct that is passed to and from clients by value. Its fields are the properties
    /// marked with <see cref="KRPCPropertyAttribute"/>, in declaration order.
    /// </summary>
    [AttributeUsage (AttributeTargets.Struct)]
    public sealed class KRPCStructAttribute : Attribute
    {
        /// <summary>
        /// The name of the service the struct belongs to.
        /// </summary>
        public string Service { get; set; }
    }
}
