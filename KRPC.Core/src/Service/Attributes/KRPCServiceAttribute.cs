using System;

namespace KRPC.Service.Attributes
{
    /// <summary>
    /// Marks a static class as a service. Its procedures are the static methods marked with
    /// <see cref="KRPCProcedureAttribute"/> and the static properties marked with
    /// <see cref="KRPCPropertyAttribute"/>.
    /// </summary>
    [AttributeUsage (AttributeTargets.Class)]
    public sealed class KRPCServiceAttribute : Attribute
    {
        /// <summary>
        /// The name of the service. The name of the class when not set.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The game scenes in which the service is available. All scenes when not set.
        /// </summary>
        public GameScene GameScene { get; set; }
    }
}
