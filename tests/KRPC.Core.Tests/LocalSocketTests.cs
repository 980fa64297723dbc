/*
 * Tests the server over a Unix domain socket. Each test picks a fresh temporary socket path,
 * starts a server there, and connects a client through a NetworkStream. The tests check calls over
 * the socket and that a server takes over a leftover socket file, but not a path another server is
 * already using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using KRPC.Schema.KRPC;
using KRPC.Server;
using Xunit;

namespace KRPC.Tests
{
    public class LocalSocketTests
    {
        static string TempPath ()
        {
            // Eight hex digits of a new GUID make the path unique per test, so tests running in
            // parallel do not share a socket file.
            return Path.Combine (Path.GetTempPath (), "krpc-test-" + Guid.NewGuid ().ToString ("N").Substring (0, 8) + ".sock");
        }

        static Running Server (string path)
        {
            return new Running (Protocol.Protobuf_LocalSocket, new Dictionary<string, string> { { "local_socket_path", path } });
        }

        static Client Connect (string path)
        {
            var socket = new Socket (AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect (new UnixDomainSocketEndPoint (path));
            // ReceiveTimeout is in milliseconds, so a stalled server fails the read after 10
            // seconds instead of hanging the test.
            socket.ReceiveTimeout = 10000;
            // The stream owns the socket, so disposing the client also closes the socket.
            return new Client (new NetworkStream (socket, true));
        }

        [Fact]
        public void ClientCallsOverALocalSocket ()
        {
            var path = TempPath ();
            using (var server = Server (path))
            using (var client = Connect (path)) {
                Assert.Equal (path, server.Server.Address);
                Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Val").Status);
                // Add with 2 and 3 must come back as 5 over the socket.
                Assert.Equal (5, Encode.ToSInt32 (client.Call ("TestService", "Add", Encode.SInt32 (2), Encode.SInt32 (3)).Results [0].Value));
            }
        }

        [Fact]
        public void SocketFileIsTakenOverOnlyWhenStale ()
        {
            var path = TempPath ();
            // A file that nobody listens on, as a server that did not stop leaves it.
            File.WriteAllBytes (path, new byte [0]);
            using (var server = Server (path)) {
                var second = new Configuration.Server { Name = "Second", Protocol = Protocol.Protobuf_LocalSocket };
                second.Settings ["local_socket_path"] = path;
                var other = second.Create ();
                // A second server on a path that a running server is listening on must fail to
                // start and stay stopped.
                Assert.Throws<ServerException> (() => other.Start ());
                Assert.False (other.Running);
                using (var client = Connect (path))
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Val").Status);
            }
            // Disposing the server removes its socket file.
            Assert.False (File.Exists (path));
        }
    }
}
