using System;

namespace KRPC.Service.Attributes
{
    /// <summary>
    /// Marks a class whose instances are passed to and from clients as object ids. Its
    /// procedures are the methods marked with <see cref="KRPCMethodAttribute"/> and the
    /// properties marked with <see cref="KRPCPropertyAttribute"/>, inherited ones included.
    /// </summary>
    [AttributeUsage (AttributeTargets.Class)]
    public sealed class KRPCClassAttribute : Attribute
    {
        /// <summary>
        /// The name of the service the class belongs to.
        /// </summary>
        public string Service { get; set; }

        /// <summary>
        /// The game scenes in which the class is available. Those of the service when not set.
        /// </summary>
        public GameScene GameScene { get; set; }
    }
}
