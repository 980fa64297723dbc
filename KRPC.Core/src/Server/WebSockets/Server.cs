namespace KRPC.Server.WebSockets
{
    /// <summary>
    /// Serves messages in WebSocket messages, to clients connected to a byte server.
    /// </summary>
    public sealed class Server : Message.Server
    {
        readonly AllowedOrigins allowedOrigins;

        /// <summary>
        /// Web pages may connect only from the allowed origins; other clients send no origin.
        /// </summary>
        public Server (IServer<IByteStream> server, AllowedOrigins origins) : base (server)
        {
            allowedOrigins = origins;
        }

        internal override Message.Connection CreateConnection (IClient<IByteStream> client)
        {
            return new Connection (this, client, allowedOrigins);
        }

        public override string Address {
            get { return "ws://" + InnerServer.Address; }
        }
    }
}
