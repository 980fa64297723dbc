using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A tank's propellant transfer mode.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum TankTransferMode
    {
        /// <summary>
        /// No external transfer.
        /// </summary>
        None,

        /// <summary>
        /// Accepts received propellant.
        /// </summary>
        In,

        /// <summary>
        /// Provides propellant to other tanks.
        /// </summary>
        Out
    }
}
