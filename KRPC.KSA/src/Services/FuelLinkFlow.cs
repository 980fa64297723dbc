using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The flow direction of a fuel link.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum FuelLinkFlow
    {
        /// <summary>
        /// From endpoint A to endpoint B.
        /// </summary>
        AToB,

        /// <summary>
        /// From endpoint B to endpoint A.
        /// </summary>
        BToA,

        /// <summary>
        /// Bidirectional.
        /// </summary>
        Both
    }
}
