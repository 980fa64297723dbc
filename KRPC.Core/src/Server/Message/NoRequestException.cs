using System;

namespace KRPC.Server.Message
{
    /// <summary>
    /// Thrown when there are no pending requests on a stream.
    /// </summary>
    sealed class NoRequestException : Exception
    {
        /// <summary>
        /// TakeRequest throws this whenever Poll would return false, so callers that poll first
        /// never see it.
        /// </summary>
        public NoRequestException ()
        {
        }

        public NoRequestException (string message) : base (message)
        {
        }

        public NoRequestException (string message, Exception innerException) : base (message, innerException)
        {
        }
    }
}
