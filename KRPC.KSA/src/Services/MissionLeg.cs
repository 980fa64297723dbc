using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Which way a mission's leg is going.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum MissionLeg
    {
        /// <summary>
        /// Outbound.
        /// </summary>
        Out,

        /// <summary>
        /// At the destination.
        /// </summary>
        Stay,

        /// <summary>
        /// Inbound.
        /// </summary>
        Back
    }
}
