using Google.Protobuf;
using KRPC.Service.Scanner;

namespace KRPC.Service.Messages
{
    /// <summary>
    /// The result of a procedure call: its return value, or an error.
    /// </summary>
    public sealed class ProcedureResult
    {
        object value;
        TypeSpec spec;

        public Error Error { get; set; }

        public bool HasError {
            get { return Error != null; }
        }

        /// <summary>
        /// The return value; null is a value. Setting it drops the encoded value.
        /// </summary>
        public object Value {
            get { return value; }
            set {
                this.value = value;
                HasValue = true;
                EncodedValue = null;
            }
        }

        /// <summary>
        /// Whether a value has been set, even null.
        /// </summary>
        public bool HasValue { get; private set; }

        /// <summary>
        /// The type of the value. Setting it drops the encoded value.
        /// </summary>
        public TypeSpec Spec {
            get { return spec; }
            set {
                spec = value;
                EncodedValue = null;
            }
        }

        /// <summary>
        /// The value encoded; null until it is encoded.
        /// </summary>
        public ByteString EncodedValue { get; set; }

        /// <summary>
        /// Clear the value and the error.
        /// </summary>
        public void Reset ()
        {
            value = null;
            spec = null;
            HasValue = false;
            EncodedValue = null;
            Error = null;
        }
    }
}
