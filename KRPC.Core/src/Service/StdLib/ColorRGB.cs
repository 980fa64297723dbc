using KRPC.Service.Attributes;

namespace KRPC.Service.StdLib
{
    /// <summary>
    /// Structure containing RGB color values.
    /// </summary>
    [KRPCStruct (Service = "StdLib")]
    public struct ColorRGB
    {
        /// <summary>
        /// this() zero-initialises the struct so the property setters may be called. Components are
        /// stored as given, with no range check.
        /// </summary>
        public ColorRGB (float r, float g, float b) : this ()
        {
            R = r;
            G = g;
            B = b;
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
    }
}
