using System.IO;
using System.Net.Sockets;

namespace KRPC.Server.LocalSocket
{
    /// <summary>
    /// A byte server listening on a Unix domain socket at a path.
    /// </summary>
    public sealed class LocalSocketServer : SocketServer
    {
        readonly string path;

        public LocalSocketServer (string socketPath) : base ("LocalSocketServer")
        {
            path = socketPath;
        }

        protected override Socket Listen ()
        {
            var endPoint = new UnixDomainSocketEndPoint (path);
            // A socket file left by a server that did not stop is removed, but not one that a
            // server still listens on.
            if (File.Exists (path)) {
                using (var probe = new Socket (AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)) {
                    try {
                        probe.Connect (endPoint);
                        throw new ServerException ("Failed to listen on " + path + ": another server is listening on it");
                    } catch (SocketException) {
                    }
                }
                File.Delete (path);
            }
            var socket = new Socket (AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try {
                socket.Bind (endPoint);
                socket.Listen (100);
            } catch (SocketException e) {
                socket.Close ();
                throw new ServerException ("Failed to listen on " + path + ": " + e.Message, e);
            }
            return socket;
        }

        internal override SocketClient Accepted (Socket socket)
        {
            return new SocketClient (socket, path);
        }

        /// <summary>
        /// Removes the socket file once every client is closed.
        /// </summary>
        protected override void Stopped ()
        {
            try {
                File.Delete (path);
            } catch (IOException) {
            }
        }

        /// <summary>
        /// The path of the socket.
        /// </summary>
        public override string Address {
            get { return path; }
        }

        public override string Info {
            get { return "Path = " + path; }
        }
    }
}
