using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using KRPC.Service;
using KRPC.Utils;

namespace KRPC.Server.Message
{
    /// <summary>
    /// Serves request messages and replies with response messages.
    /// </summary>
    public abstract class Server : IMessageServer
    {
        /// <summary>
        /// The value is read and set only through StallTimeout; nothing else in this class uses it.
        /// </summary>
        double stallTimeout = 30;
        /// <summary>
        /// Seconds. It caps how long Stop keeps updating draining connections before it forces them
        /// to end.
        /// </summary>
        const double STOP_DRAIN_TIMEOUT = 1;

        readonly Dictionary<IClient<IByteStream>, Connection> connections = new Dictionary<IClient<IByteStream>, Connection> ();
        readonly List<Connection> updating = new List<Connection> ();
        /// <summary>
        /// Clients whose sessions ended wait here until RaiseSessionsEnded runs. This keeps
        /// disconnect events out of the middle of connection updates.
        /// </summary>
        readonly List<Client> endedSessions = new List<Client> ();

        internal IServer<IByteStream> InnerServer { get; private set; }

        internal double StallTimeout {
            get { return stallTimeout; }
            set { stallTimeout = value; }
        }

        /// <summary>
        /// Constructor. Creates a new server that wraps the given byte stream server.
        /// </summary>
        protected Server(IServer<IByteStream> innerServer)
        {
            InnerServer = innerServer;
            // Relays the inner server's events, with this message server as the sender.
            InnerServer.OnStarted += (s,e) => OnStarted.Invoke (this);
            InnerServer.OnStopped += (s,e) => OnStopped.Invoke (this);
            // Indexer assignment, so a client already in the map gets a new connection in place of
            // the old one.
            InnerServer.OnClientConnected += (s,e) => connections [e.Client] = CreateConnection (e.Client);
            InnerServer.OnClientDisconnected += HandleClientDisconnected;
        }

        internal abstract Connection CreateConnection (IClient<IByteStream> client);

        /// <summary>
        /// Start accepting connections.
        /// </summary>
        public void Start ()
        {
            InnerServer.Start ();
        }

        /// <summary>
        /// Stop accepting connections.
        /// Finishes sending any queued responses.
        /// Clears all queues and disconnects clients that are open.
        /// </summary>
        public void Stop ()
        {
            // Stop the connections
            foreach (var connection in connections.Values)
                connection.Stop ();
            // Raises disconnect events for sessions that stopping the connections just ended,
            // before the drain begins.
            RaiseSessionsEnded ();

            // Continue to update the connections, ensuring that they drain as necessary
            var stopWatch = Stopwatch.StartNew ();
            // Only connections still draining are updated. The loop ends early once none are left,
            // and never runs past STOP_DRAIN_TIMEOUT.
            while (stopWatch.ElapsedSeconds () < STOP_DRAIN_TIMEOUT) {
                bool draining = false;
                foreach (var connection in connections.Values) {
                    if (connection.Draining) {
                        connection.Update ();
                        draining |= connection.Draining;
                    }
                }
                if (!draining)
                    break;
                // A one-millisecond pause stops the wait from spinning the CPU.
                Thread.Sleep (1);
            }

            // Forcably stop any remaining connections
            foreach (var connection in connections.Values)
                connection.EndDrain ();

            // The inner server stops last, so drained replies could still be written to open
            // streams.
            InnerServer.Stop ();
        }

        /// <summary>
        /// Handle incoming connections and data for each client.
        /// </summary>
        public void Update ()
        {
            InnerServer.Update ();
            // The inner update can end sessions through HandleClientDisconnected; their events are
            // raised before connections are updated.
            RaiseSessionsEnded ();

            // Connections are updated from a snapshot, so a disconnect that removes an entry from
            // the dictionary cannot break the enumeration.
            updating.Clear ();
            updating.AddRange (connections.Values);
            foreach (var connection in updating)
                connection.Update ();
            RaiseSessionsEnded ();
        }

        /// <summary>
        /// Flush any queued responses to the clients
        /// </summary>
        public void Flush ()
        {
            foreach (var connection in connections.Values)
                connection.Flush ();
        }

        /// <summary>
        /// The address the server is listening on.
        /// </summary>
        public virtual string Address {
            get { return InnerServer.Address; }
        }

        /// <summary>
        /// A human readable string containing information about the server.
        /// </summary>
        public string Info {
            get { return InnerServer.Info; }
        }

        /// <summary>
        /// Whether the server is running
        /// </summary>
        public bool Running {
            get { return InnerServer.Running; }
        }

        /// <summary>
        /// Event to be invoked when the server has being started and is listening for client connections
        /// </summary>
        public event EventHandler OnStarted;

        /// <summary>
        /// Event to be invoked when the server has completely stopped.
        /// </summary>
        public event EventHandler OnStopped;

        /// <summary>
        /// An enumerable that lists all currently connected clients.
        /// </summary>
        public IEnumerable<IClient<IMessageStream>> Clients {
            // Connections whose session has not started yet are left out.
            get { return from c in connections.Values where c.Session != null select c.Session; }
        }

        /// <summary>
        /// Number of bytes that have been read from all clients.
        /// </summary>
        public ulong BytesRead {
            get { return InnerServer.BytesRead; }
        }

        /// <summary>
        /// Number of bytes that have been written to all clients.
        /// </summary>
        public ulong BytesWritten {
            get { return InnerServer.BytesWritten; }
        }

        /// <summary>
        /// Reset the statistics recorded by the server.
        /// </summary>
        public void ClearStats ()
        {
            InnerServer.ClearStats ();
        }

        internal void RequestingConnection (ClientRequestingConnectionEventArgs<IMessageStream> args)
        {
            // With no handler attached, every connection request is allowed.
            if (OnClientRequestingConnection != null)
                OnClientRequestingConnection (this, args);
            else
                args.Request.Allow ();
        }

        internal void SessionStarted (Client client)
        {
            OnClientConnected?.Invoke (this, new ClientConnectedEventArgs<IMessageStream> (client));
        }

        internal void SessionEnded (Client client)
        {
            // The disconnect event is deferred to the next RaiseSessionsEnded call.
            endedSessions.Add (client);
        }

        void RaiseSessionsEnded ()
        {
            if (endedSessions.Count == 0)
                return;
            // The list is copied and cleared before handlers run. Sessions ended by a handler go
            // into the fresh list and are raised on a later call.
            var ended = endedSessions.ToArray ();
            endedSessions.Clear ();
            foreach (var client in ended)
                OnClientDisconnected?.Invoke (this, new ClientDisconnectedEventArgs<IMessageStream> (client));
        }

        /// <summary>
        /// Event to be invoked when a client requests a new connection to the server.
        /// </summary>
        public event EventHandler<ClientRequestingConnectionEventArgs<IMessageStream>> OnClientRequestingConnection;

        /// <summary>
        /// Event to be invoked when a client has successfully connected to the server.
        /// </summary>
        public event EventHandler<ClientConnectedEventArgs<IMessageStream>> OnClientConnected;

        /// <summary>
        /// Event to be invoked after the client has been disconnected from the server.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs<IMessageStream>> OnClientDisconnected;

        void HandleClientDisconnected (object sender, ClientEventArgs<IByteStream> args)
        {
            Connection connection;
            // Clients never added to the map are ignored.
            if (!connections.TryGetValue (args.Client, out connection))
                return;
            connection.Disconnected ();
            connections.Remove (args.Client);
        }
    }
}
