using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The next transition of an orbit.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum OrbitTransition
    {
        /// <summary>
        /// No transition.
        /// </summary>
        None,

        /// <summary>
        /// An encounter with another body.
        /// </summary>
        Encounter,

        /// <summary>
        /// An escape from the body.
        /// </summary>
        Escape,

        /// <summary>
        /// An impact with the body's surface.
        /// </summary>
        Impact,

        /// <summary>
        /// A burn.
        /// </summary>
        Burn
    }
}
