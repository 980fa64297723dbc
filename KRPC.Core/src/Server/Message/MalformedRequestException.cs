using System;
using KRPC.Utils;

namespace KRPC.Server.Message
{
    /// <summary>
    /// Thrown when the underlying protocol buffers are malformed and
    /// cannot be deserialized into a request object.
    /// </summary>
    sealed class MalformedRequestException : ServerException
    {
        public MalformedRequestException ()
        {
        }

        public MalformedRequestException (string message) : base (message)
        {
        }

        public MalformedRequestException (string message, Exception innerException) : base (message, innerException)
        {
        }

        /// <summary>
        /// This is the only constructor that sets BytesRead; with the others it stays zero, and
        /// Decode then drops every buffered byte rather than just this message.
        /// </summary>
        public MalformedRequestException (string message, int bytesRead) : base (message)
        {
            BytesRead = bytesRead;
        }

        /// <summary>
        /// How many bytes have been decoded up to the error, so that the bytes it
        /// is made up of can be told apart from the message it ends.
        /// </summary>
        public int BytesRead { get; private set; }
    }
}
