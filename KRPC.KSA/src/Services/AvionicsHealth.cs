using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The repair state of an avionics module.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum AvionicsHealth
    {
        /// <summary>
        /// Healthy.
        /// </summary>
        Ok,

        /// <summary>
        /// Worn but running.
        /// </summary>
        Worn,

        /// <summary>
        /// Failed.
        /// </summary>
        Failed
    }
}
