using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The kind of a mission's destination.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum MissionDestination
    {
        /// <summary>
        /// No destination set.
        /// </summary>
        None,

        /// <summary>
        /// A low orbit.
        /// </summary>
        LowOrbit,

        /// <summary>
        /// A body.
        /// </summary>
        Body
    }
}
