using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Whether a mission comes back.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum MissionTrip
    {
        /// <summary>
        /// Comes back.
        /// </summary>
        Return,

        /// <summary>
        /// Does not come back.
        /// </summary>
        OneWay
    }
}
