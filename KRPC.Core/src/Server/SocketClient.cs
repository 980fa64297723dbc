using System;
using System.Net.Sockets;

namespace KRPC.Server
{
    /// <summary>
    /// A client connected to a <see cref="SocketServer"/>, with a byte stream over its socket.
    /// </summary>
    sealed class SocketClient : IClient<IByteStream>
    {
        readonly SocketStream stream;

        public SocketClient (Socket socket, string address)
        {
            Guid = Guid.NewGuid ();
            Address = address;
            stream = new SocketStream (new NetworkStream (socket, false), socket);
        }

        /// <summary>
        /// A byte client has no name of its own, so it goes by its address.
        /// </summary>
        public string Name {
            get { return Address; }
        }

        public Guid Guid { get; private set; }

        public string Address { get; private set; }

        public IByteStream Stream {
            get { return stream; }
        }

        public bool Connected {
            get { return stream.Open; }
        }

        public void Close ()
        {
            stream.Close ();
        }

        public bool Equals (IClient<IByteStream> other)
        {
            return ReferenceEquals (this, other);
        }
    }
}
