using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using KRPC.Server;
using KRPC.Service;
using KRPC.Service.Messages;
using KRPC.Utils;
using InvalidOperationException = KRPC.Service.KRPC.InvalidOperationException;

namespace KRPC
{
    /// <summary>
    /// The servers, and the serving of their clients once per frame of the game: their requests,
    /// the calls that continue over several frames, and their streams.
    /// </summary>
    public sealed class Core
    {
        static Core instance;

        /// <summary>
        /// The core, whose services are loaded when it is first used.
        /// </summary>
        public static Core Instance {
            get {
                if (instance == null)
                    instance = new Core ();
                return instance;
            }
        }

        /// <summary>
        /// What the core keeps for each client.
        /// </summary>
        sealed class ClientState
        {
            public IClient<IMessageStream> Client;
            public readonly List<Service.Stream> Streams = new List<Service.Stream> ();
            /// <summary>
            /// Whether a stream has been removed since the last stream update.
            /// </summary>
            public bool StreamRemoved;
            public readonly CallWait CallWait = new CallWait ();
            /// <summary>
            /// The request being run, while one of its calls continues on later updates; the
            /// client's later requests wait for it.
            /// </summary>
            public Request Request;
            public Response Response;
            public StreamContinuation Continuation;
        }

        readonly List<Server.Server> servers = new List<Server.Server> ();
        readonly List<ClientState> clients = new List<ClientState> ();
        readonly FrameBudget budget = new FrameBudget ();

        /// <summary>
        /// The number of updates so far.
        /// </summary>
        ulong updates;
        /// <summary>
        /// The time spent serving in this frame, whether the budget cut the serving short, and
        /// whether the frame was held.
        /// </summary>
        long frameSpent;
        bool bound;
        bool held;
        long lastFrameEnd;

        /// <summary>
        /// The client that holds the ticks, if any, and whether it has stepped this tick.
        /// </summary>
        ClientState holder;
        bool stepped;

        Core ()
        {
            ServiceProblems.Load ();
        }

        /// <summary>
        /// The version of the server, "major.minor.build".
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// The servers. Read-only.
        /// </summary>
        public IList<Server.Server> Servers {
            get { return new ReadOnlyCollection<Server.Server> (servers); }
        }

        /// <summary>
        /// The clients of all servers.
        /// </summary>
        public IEnumerable<IClient> Clients {
            get { return servers.SelectMany (x => x.Clients).Cast<IClient> (); }
        }

        /// <summary>
        /// Whether any server is running.
        /// </summary>
        public bool AnyRunning {
            get { return servers.Any (x => x.Running); }
        }

        /// <summary>
        /// A client asks to connect to a server. The decision may be made after the handler has
        /// returned; until then, the event is raised again on each update with the same client.
        /// With no handler, every client is allowed.
        /// </summary>
        public event EventHandler<ClientRequestingConnectionEventArgs> OnClientRequestingConnection;

        /// <summary>
        /// A client has disconnected from a server.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> OnClientDisconnected;

        /// <summary>
        /// A client's request has been answered.
        /// </summary>
        public event EventHandler<ClientActivityEventArgs> OnClientActivity;

        public void Add (Server.Server server)
        {
            servers.Add (server);
            server.OnClientRequestingConnection += RequestingConnection;
            server.OnClientDisconnected += Disconnected;
        }

        /// <summary>
        /// Remove the server with the given id, stopping it if it runs.
        /// </summary>
        public void Remove (Guid id)
        {
            var server = servers.FirstOrDefault (x => x.Id == id);
            if (server == null)
                return;
            if (server.Running)
                server.Stop ();
            servers.Remove (server);
            server.OnClientRequestingConnection -= RequestingConnection;
            server.OnClientDisconnected -= Disconnected;
        }

        /// <summary>
        /// Put the server in the place of the stopped server with the same id. Throws
        /// <see cref="ArgumentException"/> if there is none, and
        /// <see cref="System.InvalidOperationException"/> if it runs.
        /// </summary>
        public void Replace (Server.Server server)
        {
            var index = servers.FindIndex (x => x.Id == server.Id);
            if (index < 0)
                throw new ArgumentException ("No server has the id " + server.Id);
            var old = servers [index];
            if (old.Running)
                throw new System.InvalidOperationException ("The server " + old.Name + " is running");
            old.OnClientRequestingConnection -= RequestingConnection;
            old.OnClientDisconnected -= Disconnected;
            servers [index] = server;
            server.OnClientRequestingConnection += RequestingConnection;
            server.OnClientDisconnected += Disconnected;
        }

        /// <summary>
        /// Start the servers that are not running. Throws <see cref="ServerException"/> if one
        /// fails to start.
        /// </summary>
        public void StartAll ()
        {
            foreach (var server in servers.Where (x => !x.Running).ToList ())
                server.Start ();
        }

        public void StopAll ()
        {
            foreach (var server in servers.Where (x => x.Running).ToList ())
                server.Stop ();
        }

        void RequestingConnection (object sender, ClientRequestingConnectionEventArgs<IMessageStream> args)
        {
            var handler = OnClientRequestingConnection;
            if (handler == null)
                args.Request.Allow ();
            else
                handler (this, new ClientRequestingConnectionEventArgs (args.Client, args.Request));
        }

        void Disconnected (object sender, ClientDisconnectedEventArgs<IMessageStream> args)
        {
            var state = clients.FirstOrDefault (x => x.Client.Equals (args.Client));
            if (state != null) {
                clients.Remove (state);
                if (holder == state)
                    holder = null;
            }
            OnClientDisconnected?.Invoke (this, new ClientDisconnectedEventArgs (args.Client));
        }

        /// <summary>
        /// Serve the clients. Run once per frame of the game, followed by <see cref="EndFrame"/>.
        /// </summary>
        public void Update ()
        {
            updates++;
            var start = Stopwatch.GetTimestamp ();
            var configuration = Configuration.Instance;
            budget.Configure (configuration.AdaptiveRateControl, configuration.TargetFrameRate, configuration.MaxTimePerFrame);
            var deadline = start + budget.Allowance (frameSpent);
            UpdateServers ();
            foreach (var state in clients.Where (x => x.Request != null).ToList ())
                Continue (state);
            Serve (deadline, StopwatchExtensions.MicrosecondsToTicks (configuration.MaxCallWait));
            UpdateStreams ();
            Flush ();
            Hold (configuration.TickHoldTimeout);
            frameSpent += Stopwatch.GetTimestamp () - start;
        }

        /// <summary>
        /// End the frame, measuring it for the rate control.
        /// </summary>
        public void EndFrame ()
        {
            var now = Stopwatch.GetTimestamp ();
            var period = lastFrameEnd == 0 ? 0 : now - lastFrameEnd;
            lastFrameEnd = now;
            budget.FrameEnded (period, frameSpent, bound, held);
            frameSpent = 0;
            bound = false;
            held = false;
        }

        /// <summary>
        /// Update the running servers, and take on their new clients.
        /// </summary>
        void UpdateServers ()
        {
            foreach (var server in servers.Where (x => x.Running).ToList ()) {
                server.Update ();
                foreach (var client in server.Clients)
                    if (!clients.Any (x => x.Client.Equals (client)))
                        clients.Add (new ClientState { Client = client });
            }
        }

        void Flush ()
        {
            foreach (var server in servers.Where (x => x.Running))
                server.Flush ();
        }

        /// <summary>
        /// Run the clients' requests, one per client in turn, until none is left or the budget
        /// is spent. While none is left, wait for the next request of a client that is expected
        /// soon (see <see cref="CallWait"/>) before the deadline.
        /// </summary>
        void Serve (long deadline, long maxCallWait)
        {
            while (true) {
                var served = false;
                foreach (var state in clients.ToList ()) {
                    if (state.Request != null || !clients.Contains (state) || !state.Client.Stream.DataAvailable)
                        continue;
                    if (Stopwatch.GetTimestamp () >= deadline) {
                        bound = true;
                        return;
                    }
                    Run (state, state.Client.Stream.Read ());
                    served = true;
                }
                if (served)
                    continue;
                var now = Stopwatch.GetTimestamp ();
                long wait = 0;
                foreach (var state in clients) {
                    bool limited;
                    wait = Math.Max (wait, state.CallWait.Deadline (now, deadline - now, maxCallWait, out limited));
                    bound |= limited;
                }
                if (wait == 0)
                    return;
                Arrivals.Wait (Math.Min (wait, deadline));
            }
        }

        void Run (ClientState state, Request request)
        {
            state.CallWait.RequestArrived (request.Arrived);
            state.Request = request;
            state.Response = new Response { Id = request.Id };
            Continue (state);
        }

        /// <summary>
        /// Run the calls of the client's request from the first without a result, and send the
        /// response once all have one. A call that yields is run again on the next update.
        /// </summary>
        void Continue (ClientState state)
        {
            var calls = state.Request.Calls;
            var results = state.Response.Results;
            while (results.Count < calls.Count) {
                var continuation = state.Continuation ?? new StreamContinuation (calls [results.Count]);
                var result = new ProcedureResult ();
                CallContext.Client = state.Client;
                try {
                    continuation.RunInto (result);
                } catch (YieldException) {
                    state.Continuation = continuation;
                    return;
                } finally {
                    CallContext.Client = null;
                }
                state.Continuation = null;
                Encode (result);
                results.Add (result);
            }
            state.Client.Stream.Write (state.Response);
            state.CallWait.ResponseSent (Stopwatch.GetTimestamp ());
            state.Request = null;
            state.Response = null;
            OnClientActivity?.Invoke (this, new ClientActivityEventArgs (state.Client));
        }

        /// <summary>
        /// Encode the value of a result, so that a value that cannot be encoded becomes its error.
        /// </summary>
        static void Encode (ProcedureResult result)
        {
            if (!result.HasValue || result.Value == null)
                return;
            try {
                Service.Stream.Encode (result);
            } catch (ServiceException e) {
                result.Reset ();
                result.Error = Services.MakeError (null, e);
            }
        }

        /// <summary>
        /// Update the clients' streams, sending each client the results that changed and the
        /// removals of its streams.
        /// </summary>
        void UpdateStreams ()
        {
            foreach (var state in clients.ToList ()) {
                if (state.Streams.Count == 0 && !state.StreamRemoved)
                    continue;
                var update = new StreamUpdate ();
                CallContext.Client = state.Client;
                try {
                    foreach (var stream in state.Streams) {
                        stream.UpdateInternal ();
                        if (!stream.Changed)
                            continue;
                        stream.Changed = false;
                        update.Results.Add (stream.StreamResult);
                    }
                } finally {
                    CallContext.Client = null;
                }
                if (update.Results.Count == 0 && !state.StreamRemoved)
                    continue;
                state.StreamRemoved = false;
                state.Client.Stream.Write (update);
            }
        }

        ClientState State (IClient client)
        {
            var state = clients.FirstOrDefault (x => x.Client == client);
            if (state == null)
                throw new InvalidOperationException ("The call is not made by a client of the server");
            return state;
        }

        /// <summary>
        /// Add a stream of the client, first updated at the end of this update.
        /// </summary>
        internal void AddStream (IClient client, Service.Stream stream)
        {
            State (client).Streams.Add (stream);
        }

        /// <summary>
        /// Remove a stream of the client, telling the client with its next stream update.
        /// </summary>
        internal void RemoveStream (IClient client, ulong id)
        {
            var state = State (client);
            if (state.Streams.RemoveAll (x => x.Id == id) == 0)
                throw new ArgumentException ("The client has no stream with id " + id);
            state.Client.Stream.StreamRemoved (id);
            state.StreamRemoved = true;
        }

        /// <summary>
        /// The client holds the ticks, from the end of this update on.
        /// </summary>
        internal void HoldTick (IClient client)
        {
            var state = State (client);
            if (holder != null && holder != state)
                throw new InvalidOperationException ("The ticks are held by another client");
            holder = state;
        }

        /// <summary>
        /// Let the held tick end, returning (by yielding until then) once the next update has
        /// begun.
        /// </summary>
        internal void NextTick (IClient client)
        {
            if (holder == null || holder != State (client))
                throw new InvalidOperationException ("The client does not hold the ticks");
            stepped = true;
            var tick = updates;
            throw new YieldException<Action> (() => WaitForTick (tick));
        }

        void WaitForTick (ulong tick)
        {
            if (updates == tick)
                throw new YieldException<Action> (() => WaitForTick (tick));
        }

        internal void ReleaseTick (IClient client)
        {
            if (holder != null && holder == State (client))
                holder = null;
        }

        /// <summary>
        /// While a client holds the ticks, keep the update from returning, serving the clients,
        /// until the holder steps, releases the hold, disconnects, or lets the timeout (in
        /// microseconds) pass, which releases the hold.
        /// </summary>
        void Hold (uint timeout)
        {
            var start = Stopwatch.GetTimestamp ();
            var end = start + StopwatchExtensions.MicrosecondsToTicks (timeout);
            while (holder != null && !stepped) {
                held = true;
                if (Stopwatch.GetTimestamp () >= end) {
                    Logger.WriteLine ("Released the tick hold of " + ClientLabel.Label (holder.Client) + ", as it did not step within " + timeout + " microseconds", Logger.Severity.Warning);
                    holder = null;
                    break;
                }
                UpdateServers ();
                var served = false;
                foreach (var state in clients.ToList ()) {
                    if (state.Request != null || !clients.Contains (state) || !state.Client.Stream.DataAvailable)
                        continue;
                    Run (state, state.Client.Stream.Read ());
                    served = true;
                }
                if (served)
                    UpdateStreams ();
                Flush ();
                if (!served)
                    Arrivals.Wait (end);
            }
            stepped = false;
        }
    }
}
