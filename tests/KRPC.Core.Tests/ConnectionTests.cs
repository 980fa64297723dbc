using System;
using System.Linq;
using KRPC.Schema.KRPC;
using KRPC.Server;
using Xunit;

namespace KRPC.Tests
{
    public class ConnectionTests
    {
        static void Decide (bool allow, Action test)
        {
            EventHandler<ClientRequestingConnectionEventArgs> handler = (sender, args) => {
                if (allow)
                    args.Request.Allow ();
                else
                    args.Request.Deny ();
            };
            global::KRPC.Core.Instance.OnClientRequestingConnection += handler;
            try {
                test ();
            } finally {
                global::KRPC.Core.Instance.OnClientRequestingConnection -= handler;
            }
        }

        [Fact]
        public void AllowedClientGetsTheServicesDescription ()
        {
            string asked = null;
            EventHandler<ClientRequestingConnectionEventArgs> record = (sender, args) => asked = args.Client.Name;
            global::KRPC.Core.Instance.OnClientRequestingConnection += record;
            try {
                Decide (true, () => {
                    using (var server = new Running ())
                    using (var client = new Client (server.Port)) {
                        var connection = client.Connect ("Jeb");
                        Assert.Equal (ConnectionResponse.Types.Status.Ok, connection.Status);
                        Assert.Equal (16, connection.ClientIdentifier.Length);
                        Assert.Equal ("Jeb", asked);
                        var response = client.Call ("KRPC", "GetServices");
                        Assert.Null (response.Error);
                        Assert.Null (response.Results [0].Error);
                        var services = Services.Parser.ParseFrom (response.Results [0].Value);
                        var krpc = services.Services_.Single (x => x.Name == "KRPC");
                        Assert.Contains (krpc.Procedures, x => x.Name == "GetServices");
                        var test = services.Services_.Single (x => x.Name == "TestService");
                        var add = test.Procedures.Single (x => x.Name == "Add");
                        Assert.False (add.Parameters [0].HasDefaultValue);
                        Assert.True (add.Parameters [1].HasDefaultValue);
                    }
                });
            } finally {
                global::KRPC.Core.Instance.OnClientRequestingConnection -= record;
            }
        }

        /// <summary>
        /// Clients that leave in the same frame are all gone from the server before the first of
        /// them is announced.
        /// </summary>
        [Fact]
        public void ClientsLeavingTogetherAreAnnouncedAfterTheUpdate ()
        {
            using (var server = new Running ()) {
                var left = new System.Collections.Concurrent.ConcurrentQueue<int> ();
                server.Server.OnClientDisconnected += (sender, args) => left.Enqueue (server.Server.Clients.Count ());
                var first = new Client (server.Port);
                var second = new Client (server.Port);
                Assert.Equal (ConnectionResponse.Types.Status.Ok, first.Connect ("Val").Status);
                Assert.Equal (ConnectionResponse.Types.Status.Ok, second.Connect ("Gene").Status);
                server.BetweenFrames (() => {
                    first.Dispose ();
                    second.Dispose ();
                    System.Threading.Thread.Sleep (200);
                });
                Assert.Equal (new [] { 0, 0 }, left);
            }
        }

        [Fact]
        public void DeniedClientIsRefused ()
        {
            Decide (false, () => {
                using (var server = new Running ())
                using (var client = new Client (server.Port))
                    Assert.Equal (ConnectionResponse.Types.Status.Denied, client.Connect ("Bill").Status);
            });
        }

        [Fact]
        public void FirstMessageOtherThanAConnectionRequestIsMalformed ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Send (new Message { Request = new Schema.KRPC.Request () });
                Assert.Equal (ConnectionResponse.Types.Status.MalformedMessage, client.Receive ().ConnectionResponse.Status);
            }
        }

        [Fact]
        public void WrongProtocolVersionIsRefused ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Send (new Message { ConnectionRequest = new ConnectionRequest { ClientName = "Bob", ProtocolVersion = 99 } });
                Assert.Equal (ConnectionResponse.Types.Status.WrongProtocolVersion, client.Receive ().ConnectionResponse.Status);
            }
        }
    }
}
