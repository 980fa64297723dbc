using System;
using System.Collections.Generic;

namespace KRPC.Server
{
    /// <summary>
    /// A server whose clients communicate over streams of type T.
    /// </summary>
    public interface IServer<T>
    {
        /// <summary>
        /// Start the server. Throws <see cref="ServerException"/> on failure.
        /// </summary>
        void Start ();

        void Stop ();

        /// <summary>
        /// Handle new clients and client data. Called once per game update.
        /// </summary>
        void Update ();

        /// <summary>
        /// The address that the server is accessible at.
        /// </summary>
        string Address { get; }

        /// <summary>
        /// Information about the server, as lines of "Key = Value".
        /// </summary>
        string Info { get; }

        bool Running { get; }

        IEnumerable<IClient<T>> Clients { get; }

        ulong BytesRead { get; }

        ulong BytesWritten { get; }

        void ClearStats ();

        event EventHandler OnStarted;

        event EventHandler OnStopped;

        event EventHandler<ClientConnectedEventArgs<T>> OnClientConnected;

        event EventHandler<ClientDisconnectedEventArgs<T>> OnClientDisconnected;
    }

    /// <summary>
    /// A server that receives requests and sends responses.
    /// </summary>
    public interface IMessageServer : IServer<IMessageStream>
    {
        /// <summary>
        /// Send the responses that are held back.
        /// </summary>
        void Flush ();

        /// <summary>
        /// Raised when a client asks to connect; the handler allows or denies it through the
        /// event's Request.
        /// </summary>
        event EventHandler<ClientRequestingConnectionEventArgs<IMessageStream>> OnClientRequestingConnection;
    }
}
