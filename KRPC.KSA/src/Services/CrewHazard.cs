using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A life-support hazard a kitten is exposed to.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum CrewHazard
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
        Food,

        /// <summary>
        /// Radiation.
        /// </summary>
        Radiation
    }
}
