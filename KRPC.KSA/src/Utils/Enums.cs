using System;

namespace KRPC.KSA.Utils
{
    static class Enums
    {
        /// <summary>
        /// Converts between a game enum and a service enum by value name, ignoring case, so the two
        /// need not share an order. A name the target lacks throws ArgumentException.
        /// </summary>
        public static T Map<T> (this Enum value) where T : struct, Enum
        {
            return Enum.Parse<T> (value.ToString (), true);
        }
    }
}
