using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KRPC.Schema.KRPC;
using KRPC.Server;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// A pair of pseudo-terminals joined by socat, as the two ends of a serial line.
    /// </summary>
    sealed class PtyPair : IDisposable
    {
        readonly Process socat;
        public readonly string ServerEnd;
        public readonly string ClientEnd;

        public PtyPair ()
        {
            var start = new ProcessStartInfo ("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0") {
                RedirectStandardError = true,
                UseShellExecute = false
            };
            socat = Process.Start (start);
            var paths = new List<string> ();
            while (paths.Count < 2) {
                var line = socat.StandardError.ReadLine ();
                if (line == null)
                    throw new InvalidOperationException ("socat made no pseudo-terminals");
                int at = line.IndexOf ("PTY is ", StringComparison.Ordinal);
                if (at >= 0)
                    paths.Add (line.Substring (at + 7).Trim ());
            }
            ServerEnd = paths [0];
            ClientEnd = paths [1];
        }

        /// <summary>
        /// A client on the other end of the line, reading and writing the terminal as a file.
        /// </summary>
        public Client Open ()
        {
            return new Client (new FileStream (ClientEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1));
        }

        public void Dispose ()
        {
            if (disposed)
                return;
            disposed = true;
            socat.Kill ();
            socat.WaitForExit ();
            socat.Dispose ();
        }

        bool disposed;
    }

    public class SerialTests
    {
        static Running Server (PtyPair pty)
        {
            return new Running (Protocol.Protobuf_SerialIO, new Dictionary<string, string> {
                { "serial_port", pty.ServerEnd }, { "serial_baud_rate", "115200" }
            });
        }

        /// <summary>
        /// Runs the test with a serial line and a server on it. Reads of a terminal cannot time
        /// out, so a test that hangs is failed and its reads ended by closing the line.
        /// </summary>
        static void OnLine (Action<PtyPair, Running> test)
        {
            using (var pty = new PtyPair ())
            using (var server = Server (pty)) {
                Assert.Equal (pty.ServerEnd, server.Server.Address);
                var task = Task.Run (() => test (pty, server));
                bool finished = task.Wait (TimeSpan.FromSeconds (20));
                if (!finished)
                    pty.Dispose ();
                Assert.True (finished, "The test on the serial line timed out");
                task.GetAwaiter ().GetResult ();
            }
        }

        static List<string> Disconnections (Action test)
        {
            var names = new List<string> ();
            EventHandler<ClientDisconnectedEventArgs> record = (sender, args) => {
                lock (names)
                    names.Add (args.Client.Name);
            };
            global::KRPC.Core.Instance.OnClientDisconnected += record;
            try {
                test ();
            } finally {
                global::KRPC.Core.Instance.OnClientDisconnected -= record;
            }
            lock (names)
                return names.ToList ();
        }

        [Fact]
        public void ClientCallsOverASerialLineAndANewRequestTakesOver ()
        {
            var ended = Disconnections (() => OnLine ((pty, server) => {
                using (var client = pty.Open ()) {
                    var first = client.Connect ("Val");
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, first.Status);
                    // Every byte value below space crosses the line unchanged, and a message longer
                    // than the line's buffers arrives in parts.
                    var control = new string (Enumerable.Range (0, 32).Select (x => (char)x).ToArray ()) + "\u007f";
                    foreach (var text in new [] { control, new string ('s', 50000) })
                        Assert.Equal (text, Encode.ToString (client.Call ("TestService", "Echo", Encode.String (text)).Results [0].Value));
                    // A connection request in the middle of the session starts a new one.
                    var second = client.Connect ("Bob");
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, second.Status);
                    Assert.NotEqual (first.ClientIdentifier, second.ClientIdentifier);
                    Assert.Equal (5, Encode.ToSInt32 (client.Call ("TestService", "Add", Encode.SInt32 (2), Encode.SInt32 (3)).Results [0].Value));
                }
            }));
            Assert.Equal ("Val", ended [0]);
        }

        [Fact]
        public void EndedSessionsLeaveTheLineServing ()
        {
            var ended = Disconnections (() => OnLine ((pty, server) => {
                using (var client = pty.Open ()) {
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Val").Status);
                    client.Send (new Message { Disconnect = new Disconnect { Reason = Disconnect.Types.Reason.UserAction } });
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Bob").Status);
                    // The server ends the session, as the user does from its window.
                    server.BetweenFrames (() => global::KRPC.Core.Instance.Clients.Single (x => x.Name == "Bob").Close ());
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Jeb").Status);
                    Assert.Equal (7, Encode.ToSInt32 (client.Call ("TestService", "Add", Encode.SInt32 (2)).Results [0].Value));
                }
            }));
            Assert.Equal (new [] { "Val", "Bob" }, ended.Take (2));
        }
    }
}
