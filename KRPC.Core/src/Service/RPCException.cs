using System;

namespace KRPC.Service
{
    /// <summary>
    /// Exception thrown for unexpected problems while processing RPC calls.
    /// </summary>
    sealed class RPCException : Exception
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="RPCException"/> class.
        /// </summary>
        public RPCException () : base()
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="RPCException"/> class.
        /// </summary>
        public RPCException (string message) : base(message)
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="RPCException"/> class.
        /// </summary>
        public RPCException (Exception innerException) : base (string.Empty, innerException)
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="RPCException"/> class.
        /// </summary>
        public RPCException (string message, Exception innerException) : base (message, innerException)
        {
        }
    }
}
