using System;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using KRPC.Service.Messages;

namespace KRPC.Server.ProtocolBuffers
{
    /// <summary>
    /// The stream update message of a connection: the results of an update, and the streams
    /// removed since the last update was sent.
    /// </summary>
    sealed class StreamUpdateMessage : IMessage
    {
        Schema.KRPC.StreamUpdate message = new Schema.KRPC.StreamUpdate ();
        readonly Schema.KRPC.StreamUpdate removed = new Schema.KRPC.StreamUpdate ();

        /// <summary>
        /// Make this the given update, together with the removals not yet sent.
        /// </summary>
        public void Set (StreamUpdate update)
        {
            message = new Schema.KRPC.StreamUpdate ();
            foreach (var result in update.Results)
                message.Results.Add (result.ToProtobufMessage ());
            message.Removed.Add (removed.Removed);
            removed.Removed.Clear ();
        }

        /// <summary>
        /// A stream has been removed; the client is told with the next update.
        /// </summary>
        public void Removed (ulong streamId)
        {
            removed.Removed.Add (streamId);
        }

        /// <summary>
        /// Forget the update and the removals not yet sent.
        /// </summary>
        public void Clear ()
        {
            message = new Schema.KRPC.StreamUpdate ();
            removed.Removed.Clear ();
        }

        public MessageDescriptor Descriptor {
            get { return Schema.KRPC.StreamUpdate.Descriptor; }
        }

        public int CalculateSize ()
        {
            return message.CalculateSize ();
        }

        public void WriteTo (CodedOutputStream output)
        {
            message.WriteTo (output);
        }

        public void MergeFrom (CodedInputStream input)
        {
            throw new NotSupportedException ();
        }
    }
}
