using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A life-support supply.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum LifeSupportSupply
    {
        /// <summary>
        /// Breathable air.
        /// </summary>
        Air,

        /// <summary>
        /// Scrubber capacity.
        /// </summary>
        Scrubber,

        /// <summary>
        /// Water.
        /// </summary>
        Water,

        /// <summary>
        /// Food.
        /// </summary>
        Food
    }
}
