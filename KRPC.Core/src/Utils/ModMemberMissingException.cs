using System;

namespace KRPC.Utils
{
    /// <summary>
    /// Thrown when a member is missing from the installed version of the mod,
    /// either on binding a required member or on calling a stub.
    /// </summary>
    public sealed class ModMemberMissingException : MissingMemberException
    {
        /// <param name="mod">Name of the mod.</param>
        /// <param name="member">Name of the member, as <c>Type.Member</c>.</param>
        /// <param name="message">Reason for the member being missing, as the user needs to know.</param>
        public ModMemberMissingException (string mod, string member, string message) : base (message)
        {
            // The message is the text for the user. ModAPI.Load builds its reason from Member
            // alone.
            Mod = mod;
            Member = member;
        }

        /// <summary>
        /// Name of the mod.
        /// </summary>
        public string Mod { get; private set; }

        /// <summary>
        /// The missing member, for error handling.
        /// </summary>
        public string Member { get; private set; }
    }
}
