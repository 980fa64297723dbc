using System;
using Google.Protobuf;
using KRPC.Service.Messages;

namespace KRPC.Service
{
    /// <summary>
    /// A stream of a client: a result updated on each update of the server, sent to the client
    /// when it changes.
    /// </summary>
    public abstract class Stream
    {
        static ulong nextId = 1;

        protected Stream ()
        {
            Id = nextId++;
            StreamResult = new StreamResult { Id = Id };
        }

        /// <summary>
        /// The id of the stream, unique among all streams.
        /// </summary>
        public ulong Id { get; private set; }

        /// <summary>
        /// The latest result, with the stream's id.
        /// </summary>
        public StreamResult StreamResult { get; private set; }

        /// <summary>
        /// Whether the result has changed since it was last sent.
        /// </summary>
        public bool Changed { get; set; }

        bool ranWithNoValue;

        /// <summary>
        /// Update the result.
        /// </summary>
        public abstract void UpdateInternal ();

        /// <summary>
        /// Make the result the error of an exception.
        /// </summary>
        protected void SetError (Exception exception)
        {
            var result = StreamResult.Result;
            result.Reset ();
            result.Error = Services.MakeError (null, exception);
            Changed = true;
        }

        /// <summary>
        /// The update ran a call that gives neither a value nor an error: only the first such run
        /// is a change, so that the client hears once that the call ran.
        /// </summary>
        protected void RanWithNoValue ()
        {
            if (!ranWithNoValue)
                Changed = true;
            ranWithNoValue = true;
        }

        /// <summary>
        /// The encoded value of a result, which the result keeps. Throws
        /// <see cref="ServiceException"/> if it cannot be encoded.
        /// </summary>
        internal static ByteString Encode (ProcedureResult result)
        {
            if (result.EncodedValue == null) {
                try {
                    result.EncodedValue = ValueCodec.Encode (result.Value, result.Spec);
                } catch (Exception e) {
                    throw new ServiceException ("Failed to encode the result: " + e.Message);
                }
            }
            return result.EncodedValue;
        }
    }
}
