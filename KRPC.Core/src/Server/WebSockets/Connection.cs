using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using KRPC.Utils;

namespace KRPC.Server.WebSockets
{
    /// <summary>
    /// A connection that starts with an HTTP upgrade request and then carries one message in
    /// each binary WebSocket message.
    /// </summary>
    sealed class Connection : Message.Connection
    {
        const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        const int OpContinuation = 0x0;
        const int OpText = 0x1;
        const int OpBinary = 0x2;
        const int OpClose = 0x8;
        const int OpPing = 0x9;

        readonly AllowedOrigins allowedOrigins;
        bool upgraded;
        bool refused;
        bool receivedClose;
        bool sentClose;
        // The payload of a message whose frames have not all arrived.
        readonly MemoryStream fragments = new MemoryStream ();
        bool fragmented;

        public Connection (Message.Server server, IClient<IByteStream> client, AllowedOrigins origins) : base (server, client)
        {
            allowedOrigins = origins;
        }

        protected override int Read (ref Schema.KRPC.Message message, byte[] data, int offset, int length)
        {
            if (!upgraded)
                return Upgrade (data, offset, length);
            int opcode;
            bool final;
            byte[] payload;
            int read = Frame (data, offset, length, out opcode, out final, out payload);
            if (read == 0)
                return 0;
            switch (opcode) {
            case OpBinary:
            case OpContinuation:
                if ((opcode == OpBinary) == fragmented)
                    throw new Message.MalformedRequestException ("Unexpected WebSocket " + (fragmented ? "binary" : "continuation") + " frame", read);
                fragments.Write (payload, 0, payload.Length);
                fragmented = !final;
                if (!final)
                    return read;
                try {
                    message = Schema.KRPC.Message.Parser.ParseFrom (fragments.GetBuffer (), 0, (int)fragments.Length);
                } catch (Google.Protobuf.InvalidProtocolBufferException e) {
                    throw new Message.MalformedRequestException (e.Message, read);
                } finally {
                    fragments.SetLength (0);
                }
                return read;
            case OpClose:
                // The client ends its session, as if it had sent a disconnect message; the close
                // is answered when the connection half-closes.
                receivedClose = true;
                message = new Schema.KRPC.Message { Disconnect = new Schema.KRPC.Disconnect {
                        Reason = Schema.KRPC.Disconnect.Types.Reason.UserAction,
                        Message = "The client closed the WebSocket"
                    }
                };
                return read;
            case OpPing:
                Send (0xA, payload);
                return read;
            case OpText:
                throw new Message.MalformedRequestException ("Text WebSocket messages are not supported, send binary messages", read);
            default:
                // Pongs, and anything else, are skipped.
                return read;
            }
        }

        protected override void Write (Google.Protobuf.IMessage message)
        {
            // A refused upgrade was answered with an HTTP error, so nothing is framed after it.
            if (!upgraded)
                return;
            Send (OpBinary, Google.Protobuf.MessageExtensions.ToByteArray (message), false);
        }

        /// <summary>
        /// Sends the WebSocket close, which the client answers with its own, then ends the
        /// sending side of the transport.
        /// </summary>
        protected override void HalfClose ()
        {
            if (upgraded && !sentClose) {
                sentClose = true;
                // Status 1000, a normal closure.
                Send (OpClose, new byte[] { 0x03, 0xE8 });
            }
            var stream = Stream as IHalfClosableStream;
            if (stream != null)
                stream.HalfClose ();
        }

        /// <summary>
        /// Skips the client's frames after the server's close. The connection is closed once the
        /// client answers with its close; a client that closed first closes the transport.
        /// </summary>
        protected override int Discard (byte[] data, int length, out bool closed)
        {
            closed = false;
            if (!upgraded)
                return base.Discard (data, length, out closed);
            int offset = 0;
            try {
                while (!closed) {
                    int opcode;
                    bool final;
                    byte[] payload;
                    int read = Frame (data, offset, length - offset, out opcode, out final, out payload);
                    if (read == 0)
                        break;
                    offset += read;
                    closed = opcode == OpClose;
                }
            } catch (Message.MalformedRequestException) {
                offset = length;
            }
            return closed ? length : offset;
        }

        /// <summary>
        /// Once the client has sent its close, it sends no more messages.
        /// </summary>
        protected override bool WriteClosed {
            get { return receivedClose; }
        }

        protected override bool PartialMessage {
            get { return fragmented; }
        }

        /// <summary>
        /// Reads the upgrade request and answers it: switching to WebSockets, or refusing with an
        /// HTTP error.
        /// </summary>
        int Upgrade (byte[] data, int offset, int length)
        {
            int end = -1;
            for (int i = offset; i + 3 < offset + length; i++) {
                if (data [i] == '\r' && data [i + 1] == '\n' && data [i + 2] == '\r' && data [i + 3] == '\n') {
                    end = i;
                    break;
                }
            }
            if (end < 0)
                return 0;
            int read = end + 4 - offset;
            var lines = Encoding.ASCII.GetString (data, offset, end - offset).Split (new [] { "\r\n" }, StringSplitOptions.None);
            var parts = lines [0].Split (' ');
            if (parts.Length != 3 || parts [0] != "GET" || parts [2] != "HTTP/1.1")
                Refuse (400, "Bad Request", "Expected a WebSocket upgrade request", read);
            var fields = new Dictionary<string, string> ();
            for (int i = 1; i < lines.Length; i++) {
                int colon = lines [i].IndexOf (':');
                if (colon <= 0)
                    Refuse (400, "Bad Request", "Malformed header field", read);
                var name = lines [i].Substring (0, colon).Trim ().ToLowerInvariant ();
                var value = lines [i].Substring (colon + 1).Trim ();
                string existing;
                fields [name] = fields.TryGetValue (name, out existing) ? existing + ", " + value : value;
            }
            string upgrade, connection, key, version, origin;
            fields.TryGetValue ("upgrade", out upgrade);
            fields.TryGetValue ("connection", out connection);
            fields.TryGetValue ("sec-websocket-key", out key);
            fields.TryGetValue ("sec-websocket-version", out version);
            if (upgrade == null || upgrade.ToLowerInvariant () != "websocket" ||
                connection == null || !connection.ToLowerInvariant ().Contains ("upgrade") || key == null)
                Refuse (400, "Bad Request", "Expected a WebSocket upgrade request", read);
            if (version != "13")
                Refuse (426, "Upgrade Required", "Only WebSocket version 13 is supported", read, "Sec-WebSocket-Version: 13\r\n");
            // Web pages always send their origin, and only the allowed ones may connect.
            if (fields.TryGetValue ("origin", out origin) && !allowedOrigins.Allows (origin))
                Refuse (403, "Forbidden", "Connections from " + origin + " are not allowed. Add the origin to the server's allowed origins", read);
            string accept;
            using (var sha1 = SHA1.Create ())
                accept = Convert.ToBase64String (sha1.ComputeHash (Encoding.ASCII.GetBytes (key + AcceptGuid)));
            SendRaw (Encoding.ASCII.GetBytes (
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            upgraded = true;
            return read;
        }

        /// <summary>
        /// Answers the upgrade request with an HTTP error, and fails the handshake.
        /// </summary>
        void Refuse (int status, string reason, string message, int read, string headers = "")
        {
            if (!refused) {
                refused = true;
                var body = Encoding.UTF8.GetBytes (message + "\n");
                SendRaw (Encoding.ASCII.GetBytes ("HTTP/1.1 " + status + " " + reason + "\r\n" + headers +
                    "Content-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
                SendRaw (body);
            }
            throw new Message.MalformedRequestException (message, read);
        }

        /// <summary>
        /// Decodes the frame at the start of the data: returns its length, or zero if it has not all
        /// arrived, and its unmasked payload.
        /// </summary>
        static int Frame (byte[] data, int offset, int length, out int opcode, out bool final, out byte[] payload)
        {
            opcode = 0;
            final = false;
            payload = null;
            if (length < 2)
                return 0;
            int first = data [offset];
            int second = data [offset + 1];
            final = (first & 0x80) != 0;
            opcode = first & 0x0F;
            if ((first & 0x70) != 0)
                throw new Message.MalformedRequestException ("A WebSocket frame has reserved bits set");
            if ((second & 0x80) == 0)
                throw new Message.MalformedRequestException ("A WebSocket frame from the client is not masked");
            long size = second & 0x7F;
            int header = 2;
            if (size == 126) {
                if (length < 4)
                    return 0;
                size = (data [offset + 2] << 8) | data [offset + 3];
                header = 4;
            } else if (size == 127) {
                if (length < 10)
                    return 0;
                size = 0;
                for (int i = 0; i < 8; i++)
                    size = (size << 8) | data [offset + 2 + i];
                header = 10;
            }
            if (size < 0 || size > int.MaxValue - header - 4)
                throw new Message.MalformedRequestException ("A WebSocket frame is too large");
            if (length < header + 4 + size)
                return 0;
            payload = new byte [size];
            int mask = offset + header;
            int start = mask + 4;
            for (int i = 0; i < size; i++)
                payload [i] = (byte)(data [start + i] ^ data [mask + (i & 3)]);
            return header + 4 + (int)size;
        }

        /// <summary>
        /// Encodes a frame with the payload, and sends it unless it is held back with the
        /// other messages.
        /// </summary>
        void Send (int opcode, byte[] payload, bool now = true)
        {
            int header = payload.Length < 126 ? 2 : payload.Length <= 0xFFFF ? 4 : 10;
            var frame = new byte [header + payload.Length];
            frame [0] = (byte)(0x80 | opcode);
            if (header == 2) {
                frame [1] = (byte)payload.Length;
            } else if (header == 4) {
                frame [1] = 126;
                frame [2] = (byte)(payload.Length >> 8);
                frame [3] = (byte)payload.Length;
            } else {
                frame [1] = 127;
                for (int i = 0; i < 8; i++)
                    frame [2 + i] = (byte)((long)payload.Length >> (8 * (7 - i)));
            }
            Array.Copy (payload, 0, frame, header, payload.Length);
            if (now)
                SendRaw (frame);
            else
                Output.Write (frame, 0, frame.Length);
        }

        /// <summary>
        /// Sends bytes at once, whatever thread reads the connection.
        /// </summary>
        void SendRaw (byte[] bytes)
        {
            lock (OutputLock) {
                Output.Write (bytes, 0, bytes.Length);
                SendOutput ();
            }
        }
    }
}
