/*
 * Pairs a message server with the id, protocol and name it was configured with, and implements
 * IMessageServer by forwarding every method, property and event to it. The only state kept here is
 * those four values, so running state, clients and byte counts are all those of the message
 * server.
 */
using System;
using System.Collections.Generic;

namespace KRPC.Server
{
    /// <summary>
    /// A configured server: a message server with the id, protocol and name it is configured
    /// with. Every server member is passed on to the message server.
    /// </summary>
    public sealed class Server : IMessageServer
    {
        /// <summary>
        /// Id, protocol and name are only stored; nothing here checks that the protocol matches the
        /// kind of message server given.
        /// </summary>
        public Server (Guid id, Protocol protocol, string name, IMessageServer server)
        {
            Id = id;
            Protocol = protocol;
            Name = name;
            MessageServer = server;
        }

        public Guid Id { get; private set; }

        public Protocol Protocol { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The message server this server runs.
        /// </summary>
        public IMessageServer MessageServer { get; private set; }

        /// <summary>
        /// Throws <see cref="ServerException"/> if the server fails to start.
        /// </summary>
        public void Start ()
        {
            // Failures propagate unchanged from the message server.
            MessageServer.Start ();
        }

        public void Stop ()
        {
            MessageServer.Stop ();
        }

        public void Update ()
        {
            MessageServer.Update ();
        }

        /// <summary>
        /// Sends whatever responses the message server is holding back.
        /// </summary>
        public void Flush ()
        {
            MessageServer.Flush ();
        }

        public string Address {
            get { return MessageServer.Address; }
        }

        public string Info {
            get { return MessageServer.Info; }
        }

        public bool Running {
            get { return MessageServer.Running; }
        }

        /// <summary>
        /// Returns the message server's enumerable itself, with no copy kept here, so each
        /// enumeration sees its current clients.
        /// </summary>
        public IEnumerable<IClient<IMessageStream>> Clients {
            get { return MessageServer.Clients; }
        }

        public ulong BytesRead {
            get { return MessageServer.BytesRead; }
        }

        public ulong BytesWritten {
            get { return MessageServer.BytesWritten; }
        }

        /// <summary>
        /// Resets the message server's counters, so BytesRead and BytesWritten here drop with them.
        /// </summary>
        public void ClearStats ()
        {
            MessageServer.ClearStats ();
        }

        /// <summary>
        /// Handlers are registered directly on the message server, so the sender they receive is
        /// whatever the message server passes, not this wrapper, and removing a handler needs the
        /// same delegate that was added.
        /// </summary>
        public event EventHandler OnStarted {
            add { MessageServer.OnStarted += value; }
            remove { MessageServer.OnStarted -= value; }
        }

        public event EventHandler OnStopped {
            add { MessageServer.OnStopped += value; }
            remove { MessageServer.OnStopped -= value; }
        }

        public event EventHandler<ClientRequestingConnectionEventArgs<IMessageStream>> OnClientRequestingConnection {
            add { MessageServer.OnClientRequestingConnection += value; }
            remove { MessageServer.OnClientRequestingConnection -= value; }
        }

        public event EventHandler<ClientConnectedEventArgs<IMessageStream>> OnClientConnected {
            add { MessageServer.OnClientConnected += value; }
            remove { MessageServer.OnClientConnected -= value; }
        }

        public event EventHandler<ClientDisconnectedEventArgs<IMessageStream>> OnClientDisconnected {
            add { MessageServer.OnClientDisconnected += value; }
            remove { MessageServer.OnClientDisconnected -= value; }
        }
    }
}
