namespace KRPC.Server.SerialIO
{
    /// <summary>
    /// Serves messages with varint length prefixes over a serial port, which has no way of
    /// closing a session: a client ends its session with a disconnect message, or starts a new
    /// one with a connection request.
    /// </summary>
    public sealed class Server : Message.Server
    {
        public Server (IServer<IByteStream> server) : base (server)
        {
        }

        internal override Message.Connection CreateConnection (IClient<IByteStream> client)
        {
            return new Connection (this, client);
        }
    }

    /// <summary>
    /// A delimited connection over a serial port, that goes back to waiting for a connection
    /// request when a session ends, rather than closing.
    /// </summary>
    sealed class Connection : Delimited.Connection
    {
        public Connection (Message.Server server, IClient<IByteStream> client) : base (server, client)
        {
        }

        protected override bool EndsByClosing {
            get { return false; }
        }

        /// <summary>
        /// A serial port is open whether or not a client is there, so waiting for a connection
        /// request does not time out.
        /// </summary>
        protected override bool TimesHandshake {
            get { return false; }
        }
    }
}
