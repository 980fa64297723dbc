/*
 * Frames HTTP/1.0 and HTTP/1.1 requests out of the bytes one client sends and writes their
 * responses back in request order. Next buffers incoming bytes, finds the blank line that ends the
 * header, and checks the request line, header fields and Content-Length. It returns a request only
 * once the whole body has arrived, keeping any pipelined bytes that follow for the next call.
 * Responses take a Slot from Reserve, and Complete writes them from the head of the queue only
 * while they are filled. A closing response or a failed send sets ended, after which further input
 * is discarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using KRPC.Utils;

namespace KRPC.Server.HTTP
{
    /// <summary>
    /// The requests and responses exchanged with a single client, pipelined requests
    /// included. Responses are answered in order once earlier ones are ready, as
    /// HTTP/1.1 pipelining requires.
    /// </summary>
    internal sealed class Connection
    {
        /// <summary>
        /// Limits enforced by Next: the header bytes before the blank line, and the Content-Length
        /// of a body.
        /// </summary>
        internal const int MaxHeaderBytes = 16 * 1024;
        internal const int MaxBodyBytes = 16 * 1024 * 1024;

        static readonly char [] lineBreaks = { '\r', '\n' };
        static readonly byte [] continueResponse = Encoding.ASCII.GetBytes ("HTTP/1.1 100 Continue\r\n\r\n");

        readonly IClient<IByteStream> client;
        /// <summary>
        /// Number of valid bytes at the start of buffer; anything past it is stale.
        /// </summary>
        int length;
        /// <summary>
        /// Set once no more requests will be framed, after a closing slot is reserved or a send
        /// fails.
        /// </summary>
        bool ended;
        /// <summary>
        /// Whether 100 Continue was already sent for the request still waiting for its body, so it
        /// goes out at most once per request.
        /// </summary>
        bool continued;
        byte [] buffer = new byte [4096];
        /// <summary>
        /// Reserved responses in request order; the head must be completed before any later one is
        /// written.
        /// </summary>
        readonly Queue<Slot> slots = new Queue<Slot> ();

        public Connection (IClient<IByteStream> byteClient)
        {
            client = byteClient;
        }

        public IClient<IByteStream> Client { get { return client; } }

        /// <summary>
        /// Count of responses reserved but not yet written.
        /// </summary>
        public int Waiting { get { return slots.Count; } }

        /// <summary>
        /// Frame the next request off the stream, or null if one has not yet arrived.
        /// Throws a RequestException if the bytes cannot form part of a valid request.
        /// </summary>
        public HttpRequest Next ()
        {
            if (ended) {
                // No further requests are handled on this connection, so whatever
                // the client still sends is thrown away.
                Discard ();
                return null;
            }
            if (!client.Connected)
                return null;
            Receive ();
            // HeaderEnd gives the offset of CRLFCRLF. The request is rejected if the header found
            // is too long, or if none is found yet while more than the limit is already buffered,
            // so the header can never fit.
            int end = HeaderEnd ();
            if (end > MaxHeaderBytes || (end < 0 && length > MaxHeaderBytes))
                throw new RequestException (431, "The request header is larger than " + MaxHeaderBytes + " bytes");
            if (end < 0)
                return null;
            string header = Encoding.ASCII.GetString (buffer, 0, end);
            // Lines are split on CRLF only, so a lone CR or LF left inside a line is caught below
            // as malformed.
            string [] lines = header.Split (new [] { "\r\n" }, StringSplitOptions.None);
            string [] parts = lines [0].Split (' ');
            // The request line must be a method, a target starting with "/" and a version,
            // separated by single spaces, as in "GET /a HTTP/1.1".
            if (parts.Length != 3 || parts [0].Length == 0 || !parts [1].StartsWith ("/", StringComparison.Ordinal))
                throw new RequestException (400, "Malformed request line");
            string version = parts [2];
            if (version != "HTTP/1.1" && version != "HTTP/1.0")
                throw new RequestException (505, "Unsupported version " + version);
            var fields = new Dictionary<string, string> ();
            for (int i = 1; i < lines.Length; i++) {
                int colon = lines [i].IndexOf (':');
                if (colon <= 0 || lines [i].IndexOfAny (lineBreaks) >= 0)
                    throw new RequestException (400, "Malformed header field");
                // Names are lower-cased for lookup, and a repeated field has its values joined, so
                // two Connection fields "a" and "b" become "a, b".
                string field = lines [i].Substring (0, colon).Trim ().ToLowerInvariant ();
                string value = lines [i].Substring (colon + 1).Trim ();
                string existing;
                fields [field] = fields.TryGetValue (field, out existing) ? existing + ", " + value : value;
            }
            // Bodies are framed only by Content-Length.
            if (fields.ContainsKey ("transfer-encoding"))
                throw new RequestException (501, "Transfer-Encoding is not supported, send Content-Length");
            int bodyLength = 0;
            string content;
            // NumberStyles.None allows digits only, so "-1", "+5", " 5" and values beyond int's
            // range are rejected; when the field is absent the body is empty.
            if (fields.TryGetValue ("content-length", out content) && !int.TryParse (content, NumberStyles.None, CultureInfo.InvariantCulture, out bodyLength))
                throw new RequestException (400, "Malformed Content-Length");
            if (bodyLength > MaxBodyBytes)
                throw new RequestException (413, "The request body is larger than " + MaxBodyBytes + " bytes");
            // Skips the four bytes of the blank line.
            int bodyStart = end + 4;
            if (length < bodyStart + bodyLength) {
                // Clients that send Expect: 100-continue wait for this before sending the body.
                string expect;
                // Skipped while earlier responses are still pending, because writing it now would
                // put it ahead of them in the stream.
                if (!continued && slots.Count == 0 && fields.TryGetValue ("expect", out expect) &&
                    expect.Equals ("100-continue", StringComparison.OrdinalIgnoreCase)) {
                    continued = true;
                    Send (continueResponse);
                }
                return null;
            }
            // Reset so that the next request can get its own 100 Continue.
            continued = false;
            var body = new byte [bodyLength];
            Array.Copy (buffer, bodyStart, body, 0, bodyLength);
            // Drops this request's bytes; any pipelined bytes that follow move to the front of
            // buffer.
            Consume (bodyStart + bodyLength);
            string connection;
            fields.TryGetValue ("connection", out connection);
            connection = (connection ?? string.Empty).ToLowerInvariant ();
            // HTTP/1.1 keeps the connection unless the Connection field contains "close", and
            // HTTP/1.0 keeps it only if it contains "keep-alive"; both are substring matches on
            // the lower-cased value.
            bool keepAlive = version == "HTTP/1.1" ? !connection.Contains ("close") : connection.Contains ("keep-alive");
            return new HttpRequest (parts [0], parts [1], fields, body, keepAlive);
        }

        /// <summary>
        /// Read and throw away whatever the client has sent, without framing any
        /// requests out of it.
        /// </summary>
        void Discard ()
        {
            var stream = client.Stream;
            while (stream.DataAvailable && stream.Read (buffer, 0, buffer.Length) > 0) {
                // Nothing is done with the bytes, they are just thrown away.
            }
            // Nothing buffered is kept for framing.
            length = 0;
        }

        void Send (byte [] data)
        {
            try {
                client.Stream.Write (data);
            } catch (ServerException e) {
                // A failed write abandons the connection: pending responses are dropped and no
                // further requests are framed.
                Logger.WriteLine ("HTTP: failed to send to " + client.Address + ": " + e.Message, Logger.Severity.Debug);
                slots.Clear ();
                ended = true;
            }
        }

        void Receive ()
        {
            var stream = client.Stream;
            while (stream.DataAvailable) {
                // The buffer doubles from 4096 bytes each time it fills. Growth stops once it can
                // hold the largest allowed request: the header limit, the blank line and the body
                // limit. A full buffer of that size stops reading until Consume frees space.
                if (length == buffer.Length) {
                    if (buffer.Length >= MaxHeaderBytes + 4 + MaxBodyBytes)
                        return;
                    Array.Resize (ref buffer, buffer.Length * 2);
                }
                int read = stream.Read (buffer, length, buffer.Length - length);
                // A read of zero bytes ends this round of reading.
                if (read == 0)
                    return;
                length += read;
            }
        }

        int HeaderEnd ()
        {
            // Scans from the start on each call, so the header end is found however the bytes were
            // split across reads.
            for (int i = 0; i + 3 < length; i++)
                if (buffer [i] == '\r' && buffer [i + 1] == '\n' && buffer [i + 2] == '\r' && buffer [i + 3] == '\n')
                    return i;
            return -1;
        }

        void Consume (int count)
        {
            // Shifts the unread remainder to the front of the buffer.
            Array.Copy (buffer, count, buffer, 0, length - count);
            length -= count;
        }

        /// <summary>
        /// A place in the response order. Response stays null until Complete fills it, and Close
        /// marks the last response on the connection.
        /// </summary>
        public sealed class Slot
        {
            internal byte [] Response;
            internal bool Close;
            internal string Origin;
        }

        /// <summary>Reserve a place in the response order for a request being answered asynchronously.</summary>
        public Slot Reserve (bool close)
        {
            // A closing slot ends framing at once, so requests pipelined after it are discarded
            // instead of answered.
            var slot = new Slot { Close = close };
            slots.Enqueue (slot);
            if (close)
                ended = true;
            return slot;
        }

        /// <summary>Supply a reserved response and send out everything that is now in order.</summary>
        public void Complete (Slot slot, byte [] response)
        {
            slot.Response = response;
            try {
                // Writing stops at the first slot still without a response, so a response
                // completed early waits for those ahead of it.
                while (slots.Count > 0 && slots.Peek ().Response != null) {
                    Slot next = slots.Dequeue ();
                    client.Stream.Write (next.Response);
                    if (next.Close) {
                        // After a closing response, the write side is half-closed where the stream
                        // supports it, otherwise the whole client is closed; later slots are
                        // dropped.
                        var half = client.Stream as IHalfClosableStream;
                        if (half != null)
                            half.HalfClose ();
                        else
                            client.Close ();
                        slots.Clear ();
                    }
                }
            } catch (ServerException e) {
                Logger.WriteLine ("HTTP: failed to send a response to " + client.Address + ": " + e.Message, Logger.Severity.Debug);
                slots.Clear ();
                ended = true;
            }
        }
    }
}
