using System;

namespace KRPC.Server
{
    /// <summary>
    /// Whether a client that asks to connect is allowed to. Undecided until Allow or Deny is called,
    /// which may happen after the event handler has returned.
    /// </summary>
    public sealed class ConnectionDecision
    {
        bool allow;
        bool deny;

        public void Allow ()
        {
            allow = true;
            deny = false;
        }

        public void Deny ()
        {
            allow = false;
            deny = true;
        }

        public bool ShouldAllow {
            get { return allow; }
        }

        public bool ShouldDeny {
            get { return deny; }
        }

        public bool StillPending {
            get { return !allow && !deny; }
        }
    }

    /// <summary>
    /// An event about a client of a server.
    /// </summary>
    public class ClientEventArgs<T> : EventArgs
    {
        public ClientEventArgs (IClient<T> client)
        {
            Client = client;
        }

        public IClient<T> Client { get; private set; }
    }

    public sealed class ClientConnectedEventArgs<T> : ClientEventArgs<T>
    {
        public ClientConnectedEventArgs (IClient<T> client) : base (client)
        {
        }
    }

    public sealed class ClientDisconnectedEventArgs<T> : ClientEventArgs<T>
    {
        public ClientDisconnectedEventArgs (IClient<T> client) : base (client)
        {
        }
    }

    /// <summary>
    /// A client asks to connect; the handler decides through <see cref="Request"/>.
    /// </summary>
    public sealed class ClientRequestingConnectionEventArgs<T> : ClientEventArgs<T>
    {
        public ClientRequestingConnectionEventArgs (IClient<T> client) : base (client)
        {
            Request = new ConnectionDecision ();
        }

        public ConnectionDecision Request { get; private set; }
    }

    /// <summary>
    /// A client of any server asks to connect; the handler decides through <see cref="Request"/>.
    /// </summary>
    public sealed class ClientRequestingConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// The decision is shared with the server's own event, so a decision made on either is
        /// seen by both.
        /// </summary>
        public ClientRequestingConnectionEventArgs (IClient client, ConnectionDecision request)
        {
            Client = client;
            Request = request;
        }

        public IClient Client { get; private set; }

        public ConnectionDecision Request { get; private set; }
    }

    /// <summary>
    /// A client of any server has disconnected.
    /// </summary>
    public sealed class ClientDisconnectedEventArgs : EventArgs
    {
        public ClientDisconnectedEventArgs (IClient client)
        {
            Client = client;
        }

        public IClient Client { get; private set; }
    }

    /// <summary>
    /// A client of any server has been active.
    /// </summary>
    public sealed class ClientActivityEventArgs : EventArgs
    {
        public ClientActivityEventArgs (IClient client)
        {
            Client = client;
        }

        public IClient Client { get; private set; }
    }
}
