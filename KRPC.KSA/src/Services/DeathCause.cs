using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The cause of a crew member's death.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum DeathCause
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown,

        /// <summary>
        /// No oxygen remained.
        /// </summary>
        NoOxygen,

        /// <summary>
        /// No scrubber capacity remained.
        /// </summary>
        NoScrubber,

        /// <summary>
        /// No water remained.
        /// </summary>
        NoWater,

        /// <summary>
        /// No food remained.
        /// </summary>
        NoFood,

        /// <summary>
        /// Radiation.
        /// </summary>
        Radiation,

        /// <summary>
        /// Impact with solid ground.
        /// </summary>
        GroundImpact,

        /// <summary>
        /// Impact with the ocean.
        /// </summary>
        OceanImpact,

        /// <summary>
        /// Collision.
        /// </summary>
        Collision,

        /// <summary>
        /// Excessive acceleration.
        /// </summary>
        ExcessiveGForce,

        /// <summary>
        /// Aerodynamic forces.
        /// </summary>
        AerodynamicForces,

        /// <summary>
        /// Hydrodynamic forces.
        /// </summary>
        HydrodynamicForces,

        /// <summary>
        /// Fall damage.
        /// </summary>
        Fall,

        /// <summary>
        /// Abandoned.
        /// </summary>
        Abandoned
    }
}
