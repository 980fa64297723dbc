using KRPC.Service.Attributes;

namespace KRPC.Service.StdLib
{
    /// <summary>
    /// Structure containing RGBA color values.
    /// </summary>
    [KRPCStruct (Service = "StdLib")]
    public struct ColorRGBA
    {
        /// <summary>
        /// this() zero-initialises the struct so the property setters may be called. Components,
        /// alpha included, are stored as given with no clamping or range check.
        /// </summary>
        public ColorRGBA (float r, float g, float b, float a) : this()
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }
        /// <summary>
        /// R color component.
        /// </summary>
        [KRPCProperty]
        public float R { get; set; }

        /// <summary>
        /// G color component.
        /// </summary>
        [KRPCProperty]
        public float G { get; set; }

        /// <summary>
        /// B color component.
        /// </summary>
        [KRPCProperty]
        public float B { get; set; }

        /// <summary>
        /// A color component.
        /// </summary>
        [KRPCProperty]
        public float A { get; set; }
    }
}
