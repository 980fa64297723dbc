/*
 * Serves the reflected procedures over gRPC on a Kestrel HTTP/2 listener and hands each connection
 * to the rest of the server as a client. Start builds the web app, registers ProcedureMethods as
 * the method provider and wraps every connection so its closing is reported. Network threads only
 * touch the concurrent structures: GetClient makes one client per connection id and queues it in
 * connecting, while ConnectionClosed and Remove queue clients in disconnecting. Update, on the
 * main thread, drains those queues, asks for and records allow or deny decisions, and raises the
 * connection events. Byte counts add the live clients' streams to totals folded in from clients
 * that have gone.
 */
using KRPC.Server;
using KRPC.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace KRPC.KSA.Grpc
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net;
    using ClientRequestingConnectionEventArgs = ClientRequestingConnectionEventArgs<IMessageStream>;
    using ClientConnectedEventArgs = ClientConnectedEventArgs<IMessageStream>;
    using ClientDisconnectedEventArgs = ClientDisconnectedEventArgs<IMessageStream>;

    /// <summary>
    /// gRPC server.
    /// </summary>
    public sealed class GrpcServer : IMessageServer
    {
        /// <summary>
        /// The constructor is private, so this is how a gRPC server is made, already wrapped in the
        /// generic server.
        /// </summary>
        public static KRPC.Server.Server Create (Guid id, Protocol protocol, string name, IPAddress address, ushort port)
        {
            return new KRPC.Server.Server (id, protocol, name, new GrpcServer (address, port));
        }

        readonly IPAddress address;
        readonly ushort port;
        global::Microsoft.AspNetCore.Builder.WebApplication? app;
        /// <summary>
        /// Totals from clients already dropped, so BytesRead and BytesWritten do not fall when a
        /// client leaves.
        /// </summary>
        ulong closedBytesRead = 0;
        ulong closedBytesWritten = 0;

        GrpcServer (IPAddress address, ushort port)
        {
            this.address = address;
            this.port = port;
        }

        public event EventHandler? OnStarted;
        public event EventHandler? OnStopped;
        public event EventHandler<ClientRequestingConnectionEventArgs>? OnClientRequestingConnection;
        public event EventHandler<ClientConnectedEventArgs>? OnClientConnected;
        public event EventHandler<ClientDisconnectedEventArgs>? OnClientDisconnected;

        public void Start ()
        {
            if (app is not null)
                return;

            var methods = new ProcedureMethods (this);

            var builder = global::Microsoft.AspNetCore.Builder.WebApplication.CreateSlimBuilder ();
            builder.Logging.ClearProviders ();
            builder.WebHost.ConfigureKestrel (options =>
                options.Listen (address, port, listen =>
                {
                    listen.Protocols = global::Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2;
                    // The finally runs whether the connection ends normally or with an exception,
                    // so every connection that reaches here gets its client queued for
                    // disconnection.
                    listen.Use (next => async connection =>
                    {
                        try
                        {
                            await next (connection);
                        }
                        finally
                        {
                            ConnectionClosed (connection.ConnectionId);
                        }
                    });
                }));
            builder.Services.AddGrpc ();
            // Hands this particular ProcedureMethods instance to the framework as the method
            // provider, so the procedures it discovers become the methods of the mapped service.
            builder.Services.TryAddEnumerable (global::Microsoft.Extensions.DependencyInjection.ServiceDescriptor.Singleton<
                global::Grpc.AspNetCore.Server.Model.IServiceMethodProvider<ProcedureMethods.Service>> (methods));

            app = builder.Build ();
            app.MapGrpcService<ProcedureMethods.Service> ();
            try
            {
                app.StartAsync ().GetAwaiter ().GetResult ();
            }
            catch (Exception e)
            {
                // A failed start leaves app null, so Running stays false and Start can be tried
                // again; only the message survives in the ServerException.
                app.DisposeAsync ().AsTask ().GetAwaiter ().GetResult ();
                app = null;
                throw new ServerException (e.Message);
            }

            Logger.WriteLine ($"gRPC server listening on {Address}, {methods.Count} methods");
            OnStarted?.Invoke (this, EventArgs.Empty);
        }

        public void Stop ()
        {
            if (app is null)
                return;

            // The listener is stopped before disposal, and app is cleared so a later Start builds
            // a fresh one.
            app.StopAsync ().GetAwaiter ().GetResult ();
            app.DisposeAsync ().AsTask ().GetAwaiter ().GetResult ();
            app = null;

            // Fold the gates into the records before the connections that
            // keep them alive are let go.
            Update ();
            // Clients still awaiting a decision are denied, which fails their queued calls with
            // PermissionDenied instead of leaving them waiting.
            foreach (var client in pending)
                client.Deny ();
            pending.Clear ();
            // The loop runs over a copy because Disconnected removes each client from clients.
            foreach (var client in new List<GrpcClient> (clients.Values))
                Disconnected (client);

            OnStopped?.Invoke (this, EventArgs.Empty);
        }

        // Connections and disconnections arrive on the network threads, which
        // must not touch the events: they are raised from the main thread.
        readonly ConcurrentDictionary<string, GrpcClient> connections = new ();
        readonly ConcurrentQueue<GrpcClient> connecting = new ();
        readonly ConcurrentQueue<GrpcClient> disconnecting = new ();
        readonly List<GrpcClient> pending = new ();
        readonly Dictionary<Guid, GrpcClient> clients = new ();

        public void Update ()
        {
            // Undecided clients move to pending before disconnections are handled. A client that
            // connects, is allowed and closes between two updates therefore still raises both its
            // connected and disconnected events.
            while (connecting.TryDequeue (out var client))
                pending.Add (client);

            // The index only advances when the client stays, since RemoveAt shifts the next one
            // into slot i.
            for (int i = 0; i < pending.Count;)
            {
                var client = pending [i];
                if (RequestConnection (client))
                    pending.RemoveAt (i);
                else
                    i++;
            }

            while (disconnecting.TryDequeue (out var client))
            {
                pending.Remove (client);
                // Only allowed clients reach Disconnected and its event; denied or undecided ones
                // are just dropped from pending.
                if (clients.ContainsKey (client.Guid))
                    Disconnected (client);
            }
        }

        /// <returns><c>true</c> once a decision has been made.</returns>
        bool RequestConnection (GrpcClient client)
        {
            var args = new ClientRequestingConnectionEventArgs (client);
            // With no handler attached, every client is allowed.
            if (OnClientRequestingConnection is null)
                args.Request.Allow ();
            else
                OnClientRequestingConnection (this, args);

            if (args.Request.ShouldAllow)
            {
                clients [client.Guid] = client;
                client.Allow ();
                OnClientConnected?.Invoke (this, new (client));
                return true;
            }
            if (args.Request.ShouldDeny)
            {
                client.Deny ();
                return true;
            }
            // Neither allowed nor denied: the client stays in pending and is asked about again on
            // the next Update.
            return false;
        }

        void Disconnected (GrpcClient client)
        {
            client.End ();
            clients.Remove (client.Guid);
            closedBytesRead += client.GrpcStream.BytesRead;
            closedBytesWritten += client.GrpcStream.BytesWritten;
            OnClientDisconnected?.Invoke (this, new (client));
        }

        internal GrpcClient GetClient (string connectionId, string name, string peer)
        {
            // Keyed by the HTTP connection id, so all calls on one connection share a client; only
            // the first call queues it for the main thread.
            return connections.GetOrAdd (connectionId, _ =>
            {
                var client = new GrpcClient (name, peer, this);
                connecting.Enqueue (client);
                return client;
            });
        }

        void ConnectionClosed (string connectionId)
        {
            // TryRemove ensures a connection is queued for disconnection at most once, however
            // often it is reported closed.
            if (connections.TryRemove (connectionId, out var client))
            {
                client.Disconnect ();
                disconnecting.Enqueue (client);
                Arrivals.Set ();
            }
        }

        /// <summary>
        /// Can be reached from any thread through the client's Close; End fails its calls at once,
        /// while the event waits for Update.
        /// </summary>
        internal void Remove (GrpcClient client)
        {
            client.End ();
            disconnecting.Enqueue (client);
            Arrivals.Set ();
        }

        /// <summary>
        /// Nothing to do here, since GrpcStream.Write completes each call as soon as its response
        /// is written.
        /// </summary>
        public void Flush ()
        {
        }

        public string Address => $"{address}:{port}";
        public string Info => $"gRPC on {Address}";
        public bool Running => app is not null;
        public IEnumerable<IClient<IMessageStream>> Clients => clients.Values;

        public ulong BytesRead
        {
            get
            {
                // For example, 100 bytes from closed clients plus live clients at 20 and 30 gives
                // 150.
                ulong sum = closedBytesRead;
                foreach (var client in clients.Values)
                    sum += client.GrpcStream.BytesRead;
                return sum;
            }
        }

        public ulong BytesWritten
        {
            get
            {
                ulong sum = closedBytesWritten;
                foreach (var client in clients.Values)
                    sum += client.GrpcStream.BytesWritten;
                return sum;
            }
        }

        /// <summary>
        /// Zeroes the closed totals as well as each live stream, so both counters restart from 0.
        /// </summary>
        public void ClearStats ()
        {
            closedBytesRead = 0;
            closedBytesWritten = 0;
            foreach (var client in clients.Values)
                client.GrpcStream.ClearStats ();
        }
    }
}
