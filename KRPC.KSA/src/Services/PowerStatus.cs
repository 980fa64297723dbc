using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The power status of a power-consuming module.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum PowerStatus
    {
        /// <summary>
        /// Off.
        /// </summary>
        Off,

        /// <summary>
        /// Standby.
        /// </summary>
        Standby,

        /// <summary>
        /// Rebooting.
        /// </summary>
        Rebooting,

        /// <summary>
        /// On.
        /// </summary>
        On,

        /// <summary>
        /// Low power.
        /// </summary>
        Low,

        /// <summary>
        /// Out of power.
        /// </summary>
        Out,

        /// <summary>
        /// Failed.
        /// </summary>
        Failed
    }
}
