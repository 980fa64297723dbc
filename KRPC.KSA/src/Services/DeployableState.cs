using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The state of a deployable part (antenna or landing leg).
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum DeployableState
    {
        /// <summary>
        /// Deployed.
        /// </summary>
        Deployed,

        /// <summary>
        /// Retracted.
        /// </summary>
        Retracted,

        /// <summary>
        /// Deploy animation in progress.
        /// </summary>
        Deploying,

        /// <summary>
        /// Retract animation in progress.
        /// </summary>
        Retracting,

        /// <summary>
        /// Broken (antennas).
        /// </summary>
        Broken
    }
}
