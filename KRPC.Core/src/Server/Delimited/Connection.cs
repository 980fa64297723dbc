/*
 * Frames protocol buffer messages on a byte stream, each preceded by a base-128 varint length
 * prefix. Read returns 0 while the prefix or the body is still incomplete, so the caller can wait
 * for more bytes. Otherwise it parses the message and returns the number of bytes consumed, and a
 * malformed prefix or body becomes a MalformedRequestException. Write sends messages through one
 * CodedOutputStream, whose WriteMessage emits the same prefix, and flushes after each message.
 */
using System;

namespace KRPC.Server.Delimited
{
    class Connection : KRPC.Server.Message.Connection
    {
        /// <summary>
        /// Stream for encoding messages to be sent
        /// </summary>
        readonly Google.Protobuf.CodedOutputStream codedOutputStream;

        public Connection (KRPC.Server.Message.Server server, IClient<IByteStream> client) : base (server, client)
        {
            // The second argument leaves Output open when the coded stream is disposed.
            codedOutputStream = new Google.Protobuf.CodedOutputStream (Output, true);
        }

        protected override int Read (ref Schema.KRPC.Message message, byte[] data, int offset, int length)
        {
            int prefixLength;
            int messageLength;
            try {
                messageLength = DecodeMessageLength (data, offset, length, out prefixLength);
            } catch (InvalidOperationException e) {
                throw new Message.MalformedRequestException (e.Message, Math.Min (length, 5));
            }
            if (prefixLength == 0)
                return 0;
            // A prefix decodes to at most int.MaxValue, so adding the prefix length could overflow
            // int; this check rejects that case.
            if (messageLength > int.MaxValue - prefixLength)
                throw new Message.MalformedRequestException ("Message length prefix is out of range", length);
            if (messageLength > length - prefixLength)
                return 0;
            try {
                message = Schema.KRPC.Message.Parser.ParseFrom (data, offset + prefixLength, messageLength);
            } catch (Google.Protobuf.InvalidProtocolBufferException e) {
                throw new Message.MalformedRequestException (e.Message, prefixLength + messageLength);
            }
            return prefixLength + messageLength;
        }

        protected override void Write (Google.Protobuf.IMessage message)
        {
            codedOutputStream.WriteMessage (message);
            codedOutputStream.Flush ();
        }

        protected override void HalfClose ()
        {
            var stream = Stream as IHalfClosableStream;
            if (stream != null)
                stream.HalfClose ();
        }

        /// <summary>
        /// Decodes a base-128 varint length prefix at the start of the data
        /// </summary>
        static int DecodeMessageLength (byte[] data, int offset, int length, out int prefixLength)
        {
            int result = 0;
            for (int i = 0; i < 5; i++) {
                if (i >= length) {
                    prefixLength = 0;
                    return 0;
                }
                int b = data[offset + i];
                // Five varint bytes can carry 35 bits. Capping the fifth byte at 7 keeps the
                // result within 31 bits, so it is never negative.
                if (i == 4 && b > 7)
                    throw new InvalidOperationException ("Message length prefix is out of range");
                // Example: bytes 0xAC 0x02 give 0x2C | (0x02 << 7) = 300, with prefixLength 2.
                result |= (b & 0x7f) << (7 * i);
                if ((b & 0x80) == 0) {
                    prefixLength = i + 1;
                    return result;
                }
            }
            throw new InvalidOperationException ("Message length prefix is not a valid varint");
        }
    }
}
