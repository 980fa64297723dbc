/*
 * Exercises the server's WebSocket transport in two ways: through ClientWebSocket, which handles
 * framing itself, and over a raw TCP stream where the test writes the HTTP upgrade and each frame
 * byte by byte. Each test starts a server speaking Protobuf over WebSockets, optionally limited to
 * allowed origins, performs the kRPC connection handshake, and then exchanges Message values. The
 * helpers share a ten-second limit per operation and unwrap task exceptions, so assertions see the
 * WebSocket error itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Google.Protobuf;
using KRPC.Schema.KRPC;
using KRPC.Server;
using Xunit;

namespace KRPC.Tests
{
    public class WebSocketsTests
    {
        static Running Server (string allowedOrigins = null)
        {
            // The origins setting is put in the dictionary only when given, so Server() runs with
            // the server's default.
            var settings = new Dictionary<string, string> ();
            if (allowedOrigins != null)
                settings ["websockets_allowed_origins"] = allowedOrigins;
            return new Running (Protocol.Protobuf_WebSockets, settings);
        }

        static CancellationToken Timeout ()
        {
            // Each call makes a fresh source that cancels after ten seconds, so a hung connect,
            // send or receive fails the test instead of blocking it.
            return new CancellationTokenSource (TimeSpan.FromSeconds (10)).Token;
        }

        static ClientWebSocket Connect (Running server, string origin = null)
        {
            var socket = new ClientWebSocket ();
            // Keeps the HTTP status of the upgrade response, which the origin test reads after a
            // refused connect.
            socket.Options.CollectHttpResponseDetails = true;
            if (origin != null)
                socket.Options.SetRequestHeader ("Origin", origin);
            Wait (socket.ConnectAsync (new Uri ("ws://127.0.0.1:" + server.Port + "/"), Timeout ()));
            return socket;
        }

        static void Wait (System.Threading.Tasks.Task task)
        {
            try {
                // Unwraps the AggregateException from Wait, so Assert.Throws<WebSocketException>
                // matches the real failure.
                task.Wait ();
            } catch (AggregateException e) {
                throw e.InnerException;
            }
        }

        static void Send (ClientWebSocket socket, byte[] data, bool endOfMessage = true)
        {
            // With endOfMessage false the frame is not final, leaving the message open for the
            // next Send.
            socket.SendAsync (new ArraySegment<byte> (data), WebSocketMessageType.Binary, endOfMessage, Timeout ()).Wait ();
        }

        static Message Receive (ClientWebSocket socket)
        {
            var message = new MemoryStream ();
            // A 64 KiB buffer; a longer message arrives in several reads, appended until
            // EndOfMessage.
            var buffer = new byte [1 << 16];
            WebSocketReceiveResult result;
            do {
                result = socket.ReceiveAsync (new ArraySegment<byte> (buffer), Timeout ()).Result;
                // Every reply from the server must be binary; a text frame fails the test.
                Assert.Equal (WebSocketMessageType.Binary, result.MessageType);
                message.Write (buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return Message.Parser.ParseFrom (message.ToArray ());
        }

        static Message Request (string service, string procedure, params ByteString[] arguments)
        {
            var call = new Schema.KRPC.ProcedureCall { Service = service, Procedure = procedure };
            // Arguments are numbered from 0 in the order given.
            for (int i = 0; i < arguments.Length; i++)
                call.Arguments.Add (new Schema.KRPC.Argument { Position = (uint)i, Value = arguments [i] });
            var request = new Schema.KRPC.Request ();
            request.Calls.Add (call);
            return new Message { Request = request };
        }

        static ConnectionResponse Handshake (ClientWebSocket socket, string name)
        {
            // The first message of a session must be the connection request; the reply is the
            // server's ConnectionResponse.
            Send (socket, new Message { ConnectionRequest = new ConnectionRequest { ClientName = name, ProtocolVersion = 2 } }.ToByteArray ());
            return Receive (socket).ConnectionResponse;
        }

        [Fact]
        public void ClientCallsAndStreamsOverWebSockets ()
        {
            // Only disconnections of the client named Val are counted, so other sessions cannot
            // change the total; Interlocked keeps the increment atomic.
            int disconnected = 0;
            EventHandler<ClientDisconnectedEventArgs> count = (sender, args) => {
                if (args.Client.Name == "Val")
                    Interlocked.Increment (ref disconnected);
            };
            // The handler is attached to a shared instance, so it is removed in finally even when
            // an assertion fails, keeping it out of later tests.
            global::KRPC.Core.Instance.OnClientDisconnected += count;
            try {
                using (var server = Server ())
                using (var socket = Connect (server)) {
                    // The server reports its address with the ws scheme and no trailing slash.
                    Assert.Equal ("ws://127.0.0.1:" + server.Port, server.Server.Address);
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, Handshake (socket, "Val").Status);
                    // One message sent in two WebSocket frames.
                    var add = Request ("TestService", "Add", Encode.SInt32 (2), Encode.SInt32 (3)).ToByteArray ();
                    // The first four bytes go in a non-final frame and the rest in the final one;
                    // the server must join them before parsing.
                    Send (socket, add [..4], false);
                    Send (socket, add [4..]);
                    Assert.Equal (5, Encode.ToSInt32 (Receive (socket).Response.Results [0].Value));
                    // Counter is static and set before the stream is added, so the first update
                    // carries 17.
                    TransportService.Counter = 17;
                    var call = new Schema.KRPC.ProcedureCall { Service = "TransportService", Procedure = "get_Counter" };
                    Send (socket, Request ("KRPC", "AddStream", call.ToByteString ()).ToByteArray ());
                    // The AddStream response arrives before the first stream update, so the id is
                    // known before the update is checked.
                    var id = Schema.KRPC.Stream.Parser.ParseFrom (Receive (socket).Response.Results [0].Value).Id;
                    var update = Receive (socket).StreamUpdate;
                    Assert.Equal (id, update.Results [0].Id);
                    Assert.Equal (17, Encode.ToSInt32 (update.Results [0].Result.Value));
                    Wait (socket.CloseAsync (WebSocketCloseStatus.NormalClosure, "done", Timeout ()));
                    Assert.Equal (WebSocketState.Closed, socket.State);
                    Assert.Equal (WebSocketCloseStatus.NormalClosure, socket.CloseStatus);
                    // The end of a session is reported on the frame after it.
                    server.BetweenFrames (() => { });
                    Assert.Equal (1, disconnected);
                }
            } finally {
                global::KRPC.Core.Instance.OnClientDisconnected -= count;
            }
        }

        [Fact]
        public void LargeMessagesCrossInLongFrames ()
        {
            using (var server = Server ())
            using (var socket = Connect (server)) {
                Handshake (socket, "Val");
                // Lengths of 16 bits and of 64 bits, both ways.
                foreach (var length in new [] { 1000, 200000 }) {
                    // The 1000-character request needs the 16-bit extended length and the
                    // 200000-character one the 64-bit length; the long echo also exceeds Receive's
                    // buffer, so it is read in parts.
                    var text = new string ('k', length);
                    Send (socket, Request ("TestService", "Echo", Encode.String (text)).ToByteArray ());
                    Assert.Equal (text, Encode.ToString (Receive (socket).Response.Results [0].Value));
                }
            }
        }

        [Fact]
        public void OriginIsCheckedAgainstAllowedOrigins ()
        {
            // With an allowed origin set, a matching Origin header connects and completes the
            // handshake.
            using (var server = Server ("http://localhost:8080")) {
                using (var socket = Connect (server, "http://localhost:8080"))
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, Handshake (socket, "Page").Status);
                using (var refused = new ClientWebSocket ()) {
                    refused.Options.CollectHttpResponseDetails = true;
                    refused.Options.SetRequestHeader ("Origin", "http://localhost:9090");
                    // A different origin is refused during the upgrade with 403 Forbidden, which
                    // ClientWebSocket reports as a WebSocketException.
                    Assert.Throws<WebSocketException> (() => Wait (refused.ConnectAsync (new Uri ("ws://127.0.0.1:" + server.Port + "/"), Timeout ())));
                    Assert.Equal (HttpStatusCode.Forbidden, refused.HttpStatusCode);
                }
            }
            // Without the setting, a connection with no Origin header is accepted, while the
            // origin allowed above is now refused.
            using (var server = Server ()) {
                using (var socket = Connect (server))
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, Handshake (socket, "Script").Status);
                Assert.Throws<WebSocketException> (() => Connect (server, "http://localhost:8080"));
            }
        }

        static string Upgrade (System.IO.Stream stream, string version)
        {
            // The Connection header lists keep-alive before Upgrade, so the server must accept a
            // token list and not only the bare word.
            var request = "GET /any HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: keep-alive, Upgrade\r\n" +
                "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: " + version + "\r\n\r\n";
            stream.Write (Encoding.ASCII.GetBytes (request));
            var response = new StringBuilder ();
            // Reads one byte at a time up to the blank line, so no frame bytes after the headers
            // are consumed.
            while (!response.ToString ().EndsWith ("\r\n\r\n", StringComparison.Ordinal)) {
                int next = stream.ReadByte ();
                Assert.True (next >= 0, "The server closed before its response: " + response);
                response.Append ((char)next);
            }
            return response.ToString ();
        }

        /// <summary>
        /// Writes one final frame, masked as a client must.
        /// </summary>
        static void WriteFrame (System.IO.Stream stream, int opcode, byte[] payload)
        {
            // Client frames must be masked: each payload byte is XORed with mask byte i mod 4.
            var mask = new byte [] { 0x37, 0xFA, 0x21, 0x3D };
            var frame = new MemoryStream ();
            frame.WriteByte ((byte)(0x80 | opcode));
            // The length goes in the 7-bit field with the mask bit set, so payloads must be
            // shorter than 126 bytes.
            frame.WriteByte ((byte)(0x80 | payload.Length));
            frame.Write (mask);
            for (int i = 0; i < payload.Length; i++)
                frame.WriteByte ((byte)(payload [i] ^ mask [i & 3]));
            stream.Write (frame.ToArray ());
        }

        static byte[] ReadFrame (System.IO.Stream stream, out int opcode)
        {
            var head = new byte [2];
            stream.ReadExactly (head);
            opcode = head [0] & 0x0F;
            // The top nibble must be exactly FIN with no reserved bits, so every frame read here
            // must be final.
            Assert.Equal (0x80, head [0] & 0xF0);
            // Frames from the server must not be masked.
            Assert.Equal (0, head [1] & 0x80);
            int length = head [1];
            // A length of 126 means the real length follows as a 16-bit big-endian number; for
            // example bytes 0x01 0x2C give 256 + 44 = 300.
            if (length == 126) {
                var extended = new byte [2];
                stream.ReadExactly (extended);
                length = (extended [0] << 8) | extended [1];
            }
            var payload = new byte [length];
            stream.ReadExactly (payload);
            return payload;
        }

        [Fact]
        public void FramesAreAnsweredAsTheProtocolSays ()
        {
            using (var server = Server ()) {
                using (var tcp = new TcpClient ("127.0.0.1", server.Port)) {
                    tcp.ReceiveTimeout = 10000;
                    var stream = tcp.GetStream ();
                    var response = Upgrade (stream, "13");
                    Assert.StartsWith ("HTTP/1.1 101 ", response);
                    // The accept value is the base64 SHA-1 of the key joined to the fixed
                    // WebSocket GUID, so it shows the server computed the handshake answer from
                    // this key.
                    Assert.Contains ("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", response);
                    int opcode;
                    WriteFrame (stream, 0x2, new Message { ConnectionRequest = new ConnectionRequest { ClientName = "Raw", ProtocolVersion = 2 } }.ToByteArray ());
                    Assert.Equal (ConnectionResponse.Types.Status.Ok, Message.Parser.ParseFrom (ReadFrame (stream, out opcode)).ConnectionResponse.Status);
                    Assert.Equal (0x2, opcode);
                    // A ping must be answered by a pong, opcode 0xA, with the same payload.
                    WriteFrame (stream, 0x9, Encoding.ASCII.GetBytes ("ping"));
                    Assert.Equal ("ping", Encoding.ASCII.GetString (ReadFrame (stream, out opcode)));
                    Assert.Equal (0xA, opcode);
                    // Text messages are not messages of the protocol: the session ends, and the
                    // WebSocket closes normally.
                    WriteFrame (stream, 0x1, Encoding.UTF8.GetBytes ("{}"));
                    var disconnect = Message.Parser.ParseFrom (ReadFrame (stream, out opcode)).Disconnect;
                    Assert.Equal (0x2, opcode);
                    Assert.Equal (Disconnect.Types.Reason.MalformedMessage, disconnect.Reason);
                    // The close frame carries the normal-closure status as a two-byte big-endian
                    // code.
                    Assert.Equal (new byte [] { 0x03, 0xE8 }, ReadFrame (stream, out opcode));
                    Assert.Equal (0x8, opcode);
                    // Echoing the close completes the closing handshake; the server then ends the
                    // TCP connection, so Read returns 0.
                    WriteFrame (stream, 0x8, new byte [] { 0x03, 0xE8 });
                    Assert.Equal (0, stream.Read (new byte [1], 0, 1));
                }
                using (var tcp = new TcpClient ("127.0.0.1", server.Port)) {
                    tcp.ReceiveTimeout = 10000;
                    // Version 8 is refused with 426 Upgrade Required, and the response names 13 as
                    // the version the server speaks.
                    var response = Upgrade (tcp.GetStream (), "8");
                    Assert.StartsWith ("HTTP/1.1 426 ", response);
                    Assert.Contains ("Sec-WebSocket-Version: 13\r\n", response);
                }
            }
        }
    }
}
