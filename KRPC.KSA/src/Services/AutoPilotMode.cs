using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The mode of the avionics autopilot.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum AutoPilotMode
    {
        /// <summary>
        /// Attitude hold, without translation hold.
        /// </summary>
        Attitude,

        /// <summary>
        /// Attitude and translation hold.
        /// </summary>
        Hold,

        /// <summary>
        /// Track the prograde orbital direction.
        /// </summary>
        Prograde,

        /// <summary>
        /// Track the retrograde orbital direction.
        /// </summary>
        Retrograde,

        /// <summary>
        /// Track the orbital normal.
        /// </summary>
        Normal,

        /// <summary>
        /// Track the anti-normal orbital direction.
        /// </summary>
        AntiNormal,

        /// <summary>
        /// Track the radial-out orbital direction.
        /// </summary>
        RadialOut,

        /// <summary>
        /// Track the radial-in orbital direction.
        /// </summary>
        RadialIn,

        /// <summary>
        /// Track the prograde direction relative to the surface.
        /// </summary>
        SurfacePrograde,

        /// <summary>
        /// Track the retrograde direction relative to the surface.
        /// </summary>
        SurfaceRetrograde,

        /// <summary>
        /// Another mode.
        /// </summary>
        Other
    }
}
