using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The power switch's mode.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum PowerMode
    {
        /// <summary>
        /// Manually off.
        /// </summary>
        Off,

        /// <summary>
        /// Automatic.
        /// </summary>
        Auto,

        /// <summary>
        /// Manually on.
        /// </summary>
        On
    }
}
