using System;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// The colour of a part's highlight.
    /// </summary>
    [Serializable]
    [KRPCEnum (Service = "KSA")]
    public enum HighlightColor
    {
        /// <summary>
        /// No highlight.
        /// </summary>
        None,

        /// <summary>
        /// Green.
        /// </summary>
        Green,

        /// <summary>
        /// Yellow.
        /// </summary>
        Yellow,

        /// <summary>
        /// Red.
        /// </summary>
        Red,

        /// <summary>
        /// Purple.
        /// </summary>
        Purple
    }
}
