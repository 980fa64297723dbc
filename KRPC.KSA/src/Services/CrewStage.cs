using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The stage of a life-support or endurance condition.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum CrewStage
    {
        /// <summary>
        /// Low stage.
        /// </summary>
        Low,

        /// <summary>
        /// Degraded stage.
        /// </summary>
        Degraded,

        /// <summary>
        /// Incapacitated stage.
        /// </summary>
        Incapacitated,

        /// <summary>
        /// Dead stage.
        /// </summary>
        Dead
    }
}
