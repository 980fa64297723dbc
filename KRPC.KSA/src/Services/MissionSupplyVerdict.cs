using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Whether a supply can carry a mission.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum MissionSupplyVerdict
    {
        /// <summary>
        /// Not used.
        /// </summary>
        Unused,

        /// <summary>
        /// Enough.
        /// </summary>
        Enough,

        /// <summary>
        /// Insufficient.
        /// </summary>
        Short
    }
}
