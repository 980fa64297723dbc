using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A kitten's active locomotion mode.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum LocomotionMode
    {
        /// <summary>
        /// On EVA in space, under thruster control.
        /// </summary>
        MMU,

        /// <summary>
        /// Standing or moving on a surface.
        /// </summary>
        Grounded,

        /// <summary>
        /// In flight.
        /// </summary>
        Airborne,

        /// <summary>
        /// Tumbling.
        /// </summary>
        Tumbling,

        /// <summary>
        /// Recovering attitude.
        /// </summary>
        Righting,

        /// <summary>
        /// Climbing a ladder.
        /// </summary>
        Ladder,

        /// <summary>
        /// Swimming.
        /// </summary>
        Swimming
    }
}
