using System.Net;
using System.Net.Sockets;

namespace KRPC.Server.TCP
{
    /// <summary>
    /// A byte server listening on a TCP address and port.
    /// </summary>
    public sealed class TCPServer : SocketServer
    {
        readonly IPAddress address;
        readonly ushort port;
        IPEndPoint bound;

        /// <summary>
        /// Port 0 listens on any free port, which <see cref="Address"/> gives once started.
        /// </summary>
        public TCPServer (IPAddress listenAddress, ushort listenPort) : base ("TCPServer")
        {
            address = listenAddress;
            port = listenPort;
        }

        protected override Socket Listen ()
        {
            var socket = new Socket (address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try {
                socket.Bind (new IPEndPoint (address, port));
                socket.Listen (100);
            } catch (SocketException e) {
                socket.Close ();
                throw new ServerException ("Failed to listen on " + address + ":" + port + ": " + e.Message, e);
            }
            bound = (IPEndPoint)socket.LocalEndPoint;
            return socket;
        }

        internal override SocketClient Accepted (Socket socket)
        {
            // Replies are small and must not wait for earlier ones to be acknowledged.
            socket.NoDelay = true;
            return new SocketClient (socket, socket.RemoteEndPoint.ToString ());
        }

        /// <summary>
        /// The address and port, as "address:port".
        /// </summary>
        public override string Address {
            get { return new IPEndPoint (address, bound != null ? bound.Port : port).ToString (); }
        }

        public override string Info {
            get { return "Address = " + address + "\nPort = " + (bound != null ? bound.Port : port); }
        }
    }
}
