using System;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace KRPC.Server.ProtocolBuffers
{
    /// <summary>
    /// A Message of the schema holding one content field, written without copying the content.
    /// One instance is reused for every message a connection sends.
    /// </summary>
    sealed class MessageEnvelope : IMessage
    {
        int field;
        IMessage content;

        /// <summary>
        /// Wrap the content as the given field of the Message, and return the Message.
        /// </summary>
        public IMessage Set (int contentField, IMessage contentMessage)
        {
            field = contentField;
            content = contentMessage;
            return this;
        }

        public MessageDescriptor Descriptor {
            get { return Schema.KRPC.Message.Descriptor; }
        }

        public int CalculateSize ()
        {
            return CodedOutputStream.ComputeTagSize (field) + CodedOutputStream.ComputeMessageSize (content);
        }

        public void WriteTo (CodedOutputStream output)
        {
            output.WriteTag (field, WireFormat.WireType.LengthDelimited);
            output.WriteMessage (content);
        }

        public void MergeFrom (CodedInputStream input)
        {
            throw new NotSupportedException ();
        }
    }
}
