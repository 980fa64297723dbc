namespace KRPC.Server
{
    /// <summary>
    /// The protocol a server speaks.
    /// </summary>
    public enum Protocol
    {
        Protobuf_TCP,
        Protobuf_WebSockets,
        Protobuf_SerialIO,
        Protobuf_LocalSocket,
        JSON_Over_HTTP,
        gRPC = 100
    }

    /// <summary>
    /// Why a client's session was ended. The values are those of the schema's Disconnect.Reason.
    /// </summary>
    public enum DisconnectReason
    {
        ServerStopped = 0,
        MalformedMessage = 1,
        Timeout = 2,
        ProtocolError = 3,
        Removed = 4,
        UserAction = 5
    }
}
