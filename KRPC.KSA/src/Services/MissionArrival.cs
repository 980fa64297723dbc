using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// What a one-way mission does at its destination.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum MissionArrival
    {
        /// <summary>
        /// Fly past the destination.
        /// </summary>
        Flyby,

        /// <summary>
        /// Enter orbit around the destination.
        /// </summary>
        Orbit,

        /// <summary>
        /// Land at the destination.
        /// </summary>
        Land
    }
}
