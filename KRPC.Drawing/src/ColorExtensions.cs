using KRPC.Service.StdLib;

namespace KRPC.Drawing
{
    /// <summary>
    /// Converts the service's colors to the engine's.
    /// </summary>
    static class ColorExtensions
    {
        /// <summary>
        /// The engine color with the same components, unchecked, and fully opaque.
        /// </summary>
        public static UnityEngine.Color ToColor (this ColorRGB color)
        {
            return new UnityEngine.Color (color.R, color.G, color.B);
        }
    }
}
