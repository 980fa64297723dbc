using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using KRPC.Server;
using KRPC.Utils;

namespace KRPC.Server {
    /// <summary>
    /// Base class containing common implementation for servers that are accessible via a TCP socket.
    /// </summary>
    public abstract class SocketServer : IServer<IByteStream>
    {
        readonly string logName;
        Socket listener;
        Thread listenerThread;
        AutoResetEvent startedEvent;
        volatile bool running;
        volatile bool stopping;
        readonly List<SocketClient> clients = new List<SocketClient> ();
        // Clients accepted by the listener thread but not yet announced to the
        // main thread. The two lists are swapped under acceptedLock in Update.
        readonly object acceptedLock = new object ();
        List<SocketClient> accepted = new List<SocketClient> ();
        List<SocketClient> adding = new List<SocketClient> ();
        // Traffic carried over by clients that were disconnected.
        ulong closedClientsBytesRead;
        ulong closedClientsBytesWritten;

        /// <summary>
        /// Create the listening socket and bind it to the appropriate port and address
        /// </summary>
        protected abstract Socket Listen ();

        /// <summary>
        /// Create an SocketClient for a newly accepted socket
        /// </summary>
        internal abstract SocketClient Accepted (Socket socket);

        /// <summary>
        /// The address that the server is accessible at, either the IP address or hostname used to connect to the server
        /// </summary>
        public abstract string Address { get; }

        /// <summary>
        /// Get additional information about the server for use in log messages
        /// </summary>
        public abstract string Info { get; }

        /// <summary>
        /// Raised when the server starts.
        /// </summary>
        public event EventHandler OnStarted;

        /// <summary>
        /// Raised when the server stops.
        /// </summary>
        public event EventHandler OnStopped;

        /// <summary>
        /// Raised when a client connects to the server.
        /// </summary>
        public event EventHandler<ClientConnectedEventArgs<IByteStream>> OnClientConnected;

        /// <summary>
        /// Raised when a client disconnects from the server.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs<IByteStream>> OnClientDisconnected;

        /// <summary>
        /// Construct a socket server, with the given name.
        /// Name is used in log messages.
        /// </summary>
        protected SocketServer (string name)
        {
            logName = name;
        }

        /// <summary>
        /// Hook that Stop runs after every client is closed and before running is cleared.
        /// </summary>
        protected virtual void Stopped() {}

        /// <summary>
        /// Start the server.
        /// Does nothing is the server is already running.
        /// </summary>
        public void Start ()
        {
            if (running) {
                Logger.WriteLine (logName + ": start requested, but server is already running", Logger.Severity.Warning);
                return;
            }
            Logger.WriteLine (logName + ": starting", Logger.Severity.Debug);
            // Cleared on every start, so a later listener failure is logged as an error rather
            // than as a stop.
            stopping = false;
            listener = Listen ();
            startedEvent = new AutoResetEvent (false);
            listenerThread = new Thread (new ThreadStart (ListenerThread));
            listenerThread.Start ();
            // The listener thread sets running before it signals, so running decides success
            // rather than the wait's result. If running is not set within 500 ms, Start closes the
            // listener and throws.
            startedEvent.WaitOne (500);
            if (!running) {
                Logger.WriteLine (logName + ": failed to start server, timed out waiting for the listener to start", Logger.Severity.Error);
                // Set before the listener is closed, so the listener thread's failing Accept is
                // logged as a requested stop and Join can return.
                stopping = true;
                listener.Close ();
                listenerThread.Join ();
                listener = null;
                throw new ServerException ("Failed to start server, timed out waiting for the listener to start");
            }
            EventHandlerExtensions.Invoke (OnStarted, this);
            Logger.WriteLine (logName + ": started successfully", Logger.Severity.Debug);
            Logger.WriteLine (logName + ": listening on " + Address, Logger.Severity.Debug);
        }

        /// <summary>
        /// Stop the server.
        /// Does nothing if the server is not running.
        /// </summary>
        public void Stop ()
        {
            if (!running)
                return;
            Logger.WriteLine (logName + ": stop requested", Logger.Severity.Debug);
            // Set before Close, so the exception Accept throws is taken as a requested stop and
            // the listener thread does not close the listener again.
            stopping = true;
            listener.Close ();
            // On timeout this throws with running still true, so Stop can be called again.
            if (!listenerThread.Join (3000))
                throw new ServerException ("Failed to stop the listener thread (timed out after 3 seconds)");
            // Clients accepted since the last Update were never announced, so they close without a
            // disconnect event. Their traffic still goes into the closed totals.
            lock (acceptedLock) {
                foreach (var client in accepted)
                    DisconnectClient (client, true); // Never announced; nobody is notified
                accepted.Clear ();
            }
            foreach (var client in clients) {
                Logger.WriteLine (logName + ": closing connection to client (" + client.Address + ")", Logger.Severity.Debug);
                DisconnectClient (client);
            }
            clients.Clear ();
            Stopped ();
            running = false;
            Logger.WriteLine (logName + ": stopped successfully", Logger.Severity.Debug);
            EventHandlerExtensions.Invoke (OnStopped, this);
        }

        /// <summary>
        /// Finds clients that are new or have closed since the last update, and raises
        /// events to return results from completed client requests.
        /// Should be called once per game update.
        /// </summary>
        public void Update ()
        {
            // Iterating backwards keeps RemoveAt from shifting an unvisited client into the
            // current index.
            for (int i = clients.Count - 1; i >= 0; i--) {
                var client = clients [i];
                if (!client.Connected) {
                    clients.RemoveAt (i);
                    DisconnectClient (client);
                }
            }
            // Swapping under the lock lets the listener keep appending to the other list while
            // connect events run outside the lock. adding is always empty here, because it is
            // cleared at the end of each Update.
            lock (acceptedLock) {
                var swap = adding;
                adding = accepted;
                accepted = swap;
            }
            // Each client is added to clients before its connect event, so handlers already see it
            // in Clients.
            foreach (var client in adding) {
                Logger.WriteLine (logName + ": connection from " + ClientLabel.Label (client) + " accepted", Logger.Severity.Debug);
                clients.Add (client);
                EventHandlerExtensions.Invoke (OnClientConnected, this, new ClientConnectedEventArgs<IByteStream> (client));
            }
            adding.Clear ();
        }

        /// <summary>
        /// Whether the server is running
        /// </summary>
        public bool Running {
            get { return running; }
        }

        /// <summary>
        /// The clients that are connected to the server.
        /// </summary>
        public IEnumerable<IClient<IByteStream>> Clients {
            // Yields lazily from the live list, so an Update during enumeration changes the list
            // and invalidates the iterator.
            get { foreach (var client in clients) yield return client; }
        }

        /// <summary>
        /// Total number of bytes received from all clients connected to the server.
        /// </summary>
        public ulong BytesRead {
            get {
                // Totals are the traffic of closed clients plus the live counters. For example,
                // 100 carried over and live clients at 20 and 30 give 150.
                ulong total = closedClientsBytesRead;
                for (int i = 0; i < clients.Count; i++)
                    total += clients [i].Stream.BytesRead;
                return total;
            }
        }

        /// <summary>
        /// Total number of bytes sent to all clients connected to the server.
        /// </summary>
        public ulong BytesWritten {
            get {
                ulong total = closedClientsBytesWritten;
                for (int i = 0; i < clients.Count; i++)
                    total += clients [i].Stream.BytesWritten;
                return total;
            }
        }

        /// <summary>
        /// Clear the bytes sent and received statistics.
        /// </summary>
        public void ClearStats ()
        {
            // Resets the carried totals as well as each announced client's counters.
            closedClientsBytesRead = 0;
            closedClientsBytesWritten = 0;
            foreach (var client in clients)
                client.Stream.ClearStats ();
        }

        void ListenerThread ()
        {
            try {
                // Set on this thread before signalling, so Start sees it when WaitOne returns.
                running = true;
                startedEvent.Set ();
                while (true) {
                    var socket = listener.Accept ();
                    var client = Accepted (socket);
                    Logger.WriteLine (logName + ".Listener: client connected (" + client.Address + ")", Logger.Severity.Debug);
                    lock (acceptedLock) {
                        accepted.Add (client);
                    }
                    Arrivals.Set ();
                }
            } catch (Exception e) {
                // Accept throws once the listener is closed, and stopping tells a requested stop
                // from a failure.
                if (stopping)
                    Logger.WriteLine (logName + ".Listener: stopped", Logger.Severity.Debug);
                else
                {
                    Logger.WriteLine (logName + ".Listener: stopped after an exception: " + e, Logger.Severity.Error);
                    // After a failure the listener is closed here, but running stays true until
                    // Stop.
                    listener.Close ();
                }
            }
        }

        void DisconnectClient(SocketClient client, bool noEvent = false)
        {
            string label = ClientLabel.Label(client);
            // Counters are added to the closed totals before Close, so the client's traffic stays
            // counted after it leaves clients.
            closedClientsBytesRead += client.Stream.BytesRead;
            closedClientsBytesWritten += client.Stream.BytesWritten;
            client.Close ();
            if (!noEvent)
                EventHandlerExtensions.Invoke (OnClientDisconnected, this, new ClientDisconnectedEventArgs<IByteStream> (client));
            Logger.WriteLine (logName + ": connection from " + label + " closed", Logger.Severity.Debug);
        }
    }
}
