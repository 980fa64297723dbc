using System;

namespace KRPC.Server
{
    /// <summary>
    /// A failure of a server or of the connection to a client.
    /// </summary>
    public class ServerException : Exception
    {
        public ServerException ()
        {
        }

        public ServerException (string message) : base (message)
        {
        }

        public ServerException (string message, Exception innerException) : base (message, innerException)
        {
        }
    }

    /// <summary>
    /// The client has disconnected.
    /// </summary>
    public class ClientDisconnectedException : ServerException
    {
        public ClientDisconnectedException () : base ("The client has disconnected")
        {
        }
    }
}
