using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The condition of the air outside a kitten.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum OutsideAir
    {
        /// <summary>
        /// No atmosphere at all.
        /// </summary>
        NoAtmosphere,

        /// <summary>
        /// An atmosphere without enough oxygen.
        /// </summary>
        NoOxygen,

        /// <summary>
        /// An atmosphere too thin to breathe.
        /// </summary>
        TooThin,

        /// <summary>
        /// Breathable air.
        /// </summary>
        Breathable
    }
}
