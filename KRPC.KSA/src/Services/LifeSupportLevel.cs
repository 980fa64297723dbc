using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A life-support severity band.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum LifeSupportLevel
    {
        /// <summary>
        /// Adequate.
        /// </summary>
        Ok,

        /// <summary>
        /// Warning.
        /// </summary>
        Low,

        /// <summary>
        /// Critical.
        /// </summary>
        Critical,

        /// <summary>
        /// Exhausted.
        /// </summary>
        Out
    }
}
