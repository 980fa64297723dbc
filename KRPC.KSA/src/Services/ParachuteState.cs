using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The state of a parachute.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum ParachuteState
    {
        /// <summary>
        /// Stowed.
        /// </summary>
        Stowed,

        /// <summary>
        /// Armed.
        /// </summary>
        Armed,

        /// <summary>
        /// Line-stretch phase.
        /// </summary>
        LineStretch,

        /// <summary>
        /// Reefed.
        /// </summary>
        Reefed,

        /// <summary>
        /// Disreefing.
        /// </summary>
        Disreefing,

        /// <summary>
        /// Fully deployed.
        /// </summary>
        Full,

        /// <summary>
        /// Cut.
        /// </summary>
        Cut,

        /// <summary>
        /// Ripped.
        /// </summary>
        Ripped,

        /// <summary>
        /// Lines severed.
        /// </summary>
        SeveredLines
    }
}
