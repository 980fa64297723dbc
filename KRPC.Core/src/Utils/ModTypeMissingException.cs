using System;

namespace KRPC.Utils
{
    /// <summary>
    /// Thrown by a required binding to a mod's type that the installed version lacks.
    /// </summary>
    public sealed class ModTypeMissingException : Exception
    {
        /// <summary>
        /// Thrown by a binding to a mod's type that the installed version lacks.
        /// </summary>
        public ModTypeMissingException (string mod, string type) :
            base (mod + ": type " + type + " is not available in the installed version")
        {
            // Type is the short name without its namespace, and ModAPI.Load builds its reason from
            // it.
            Mod = mod;
            Type = type;
        }

        /// <summary>
        /// Name of the mod.
        /// </summary>
        public string Mod { get; private set; }

        /// <summary>
        /// The type name that is missing, for error handling.
        /// </summary>
        public string Type { get; private set; }
    }
}
