using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The state band of a kitten's health.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum KittenCondition
    {
        /// <summary>
        /// Full health.
        /// </summary>
        Healthy,

        /// <summary>
        /// Degrading, still able.
        /// </summary>
        Warning,

        /// <summary>
        /// Reduced capability.
        /// </summary>
        Degraded,

        /// <summary>
        /// Unable to help.
        /// </summary>
        Incapacitated,

        /// <summary>
        /// Dead.
        /// </summary>
        Dead
    }
}
