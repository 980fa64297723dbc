using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The situation of a vehicle.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum Situation
    {
        /// <summary>
        /// Maneuvering.
        /// </summary>
        Maneuvering,

        /// <summary>
        /// Freefall.
        /// </summary>
        Freefall,

        /// <summary>
        /// Rolling on the ground.
        /// </summary>
        Rolling,

        /// <summary>
        /// Stationary on the ground.
        /// </summary>
        Landed,

        /// <summary>
        /// Sailing on the water.
        /// </summary>
        Sailing,

        /// <summary>
        /// Floating on the water.
        /// </summary>
        Floating,

        /// <summary>
        /// Dragging on the sea floor.
        /// </summary>
        Dragging,

        /// <summary>
        /// Resting on the sea floor.
        /// </summary>
        Bottomed
    }
}
