using System;

namespace KRPC.Server.Message
{
    /// <summary>
    /// The client of one session of a <see cref="Connection"/>.
    /// </summary>
    sealed class Client : IClient<IMessageStream>
    {
        readonly Connection connection;
        readonly Stream stream;

        public Client (string name, Connection sessionConnection)
        {
            Name = name;
            Guid = Guid.NewGuid ();
            connection = sessionConnection;
            stream = new Stream (this, sessionConnection);
        }

        public string Name { get; private set; }

        public Guid Guid { get; private set; }

        public string Address {
            get { return connection.Client.Address; }
        }

        public IMessageStream Stream {
            get { return stream; }
        }

        /// <summary>
        /// Whether this is the established session of its connection, and the connection is open.
        /// </summary>
        public bool Connected {
            get { return connection.Session == this && connection.Client.Connected; }
        }

        public void Close ()
        {
            connection.Close (this);
        }

        public bool Equals (IClient<IMessageStream> other)
        {
            return ReferenceEquals (this, other);
        }
    }
}
