namespace KRPC.Server.ProtocolBuffers
{
    /// <summary>
    /// The version of the protocol the server speaks, given by clients in their connection request.
    /// </summary>
    static class ProtocolVersion
    {
        /// <summary>
        /// The version this server speaks, and the only one it accepts.
        /// </summary>
        public const uint Current = 2;

        public static bool IsSupported (uint version)
        {
            return version == Current;
        }

        public static string UnsupportedMessage (uint version)
        {
            return "Protocol version " + version + " is not supported, the server speaks version " + Current;
        }
    }
}
