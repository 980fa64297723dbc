using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A viewport camera's mode.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum CameraMode
    {
        /// <summary>
        /// Orbit of a point on the target.
        /// </summary>
        Orbit = 0,

        /// <summary>
        /// Free camera.
        /// </summary>
        Free = 1,

        /// <summary>
        /// Map view.
        /// </summary>
        Map = 2,

        /// <summary>
        /// Inside vehicle.
        /// </summary>
        IVA = 3,

        /// <summary>
        /// Fixed.
        /// </summary>
        Fixed = 4
    }
}
