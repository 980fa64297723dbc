using Google.Protobuf;
using KRPC.Service.Scanner;

namespace KRPC.Service.Messages
{
    /// <summary>
    /// An argument of a procedure call: the value of the parameter at a position.
    /// </summary>
    public sealed class Argument
    {
        /// <summary>
        /// An argument with a decoded value.
        /// </summary>
        public Argument (uint position, object value)
        {
            Position = position;
            Value = value;
        }

        /// <summary>
        /// An argument whose value is still encoded; null if the value is null.
        /// </summary>
        internal Argument (uint position, ByteString encoded)
        {
            Position = position;
            Encoded = encoded;
        }

        /// <summary>
        /// The index of the parameter, counting from 0.
        /// </summary>
        public uint Position { get; private set; }

        public object Value { get; private set; }

        /// <summary>
        /// The encoded value, until it is decoded.
        /// </summary>
        internal ByteString Encoded { get; private set; }

        /// <summary>
        /// Decode the value for the given procedure's parameter at its position. Throws if it
        /// cannot be decoded, leaving it encoded.
        /// </summary>
        internal void Decode (ProcedureSignature procedure)
        {
            if (Encoded == null || Position >= procedure.Parameters.Count)
                return;
            Value = ValueCodec.Decode (Encoded, procedure.Parameters [(int)Position].Spec);
            Encoded = null;
        }
    }
}
