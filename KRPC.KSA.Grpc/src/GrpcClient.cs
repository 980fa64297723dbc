using System;
using Grpc.Core;
using KRPC.Server;
using KRPC.Service.Messages;

namespace KRPC.KSA.Grpc
{
    /// <summary>
    /// A gRPC caller: a unary procedure gets a client per connection, so this
    /// represents one connection rather than one process on the other end.
    /// </summary>
    sealed class GrpcClient : IClient<IMessageStream>
    {
        enum State
        {
            Pending,
            Allowed,
            Denied,
            Closed
        }

        readonly GrpcServer server;
        readonly GrpcStream stream;
        /// <summary>
        /// Volatile because Allow and Deny run on the main thread, while Enqueue and Disconnect run
        /// on network threads.
        /// </summary>
        volatile State state = State.Pending;

        public GrpcClient(string name, string address, GrpcServer server)
        {
            Name = name;
            Address = address;
            Guid = Guid.NewGuid();
            this.server = server;
            stream = new GrpcStream(this);
        }

        public string Name { get; }
        public Guid Guid { get; }
        public string Address { get; }
        public bool Connected => state == State.Allowed;
        public IMessageStream Stream => stream;

        internal GrpcStream GrpcStream => stream;

        /// <summary>
        /// Queues a request and wakes the dispatcher. If the server has already
        /// decided against this client, the request is rejected instead.
        /// </summary>
        public void Enqueue(PendingCall call)
        {
            // Queue first, then check the state. If Deny runs at the same moment, either it drains
            // this call or this thread sees Denied and fails it. The other order could strand a
            // call after the drain.
            stream.Incoming.Enqueue(call);
            if (state is State.Denied or State.Closed)
                FailQueued();
            else
                Arrivals.Set();
        }

        public void Allow() => state = State.Allowed;

        public void Deny()
        {
            state = State.Denied;
            FailQueued();
        }

        /// <summary>
        /// The connection went away without our say-so.
        /// </summary>
        public void Disconnect()
        {
            // A denied client stays Denied, so its calls keep failing with PermissionDenied rather
            // than Unavailable.
            if (state != State.Denied)
                state = State.Closed;
        }

        /// <summary>
        /// Goes through the server so that removal is handled by its next Update.
        /// </summary>
        public void Close() => server.Remove(this);

        /// <summary>
        /// The server has dropped us. Whatever the state of a gRPC connection,
        /// its calls must now fail promptly rather than wait for a reply that
        /// nothing will ever take to them.
        /// </summary>
        internal void End()
        {
            if (state != State.Denied)
                state = State.Closed;
            stream.FailInFlight();
            FailQueued();
        }

        void FailQueued()
        {
            // Only Denied gives PermissionDenied. Every other state gives Unavailable.
            var code = state == State.Denied ? StatusCode.PermissionDenied : StatusCode.Unavailable;
            var message = state == State.Denied ? "The server denied the connection" : "The client disconnected";
            while (stream.Incoming.TryDequeue(out var call))
                call.Fail(code, message);
        }

        /// <summary>
        /// Identity is the per-connection Guid, so two connections with the same name and address
        /// are different clients.
        /// </summary>
        public bool Equals(IClient<IMessageStream>? other) =>
            other is not null && Guid == other.Guid;

        public override bool Equals(object? obj) => Equals(obj as IClient<IMessageStream>);

        public override int GetHashCode() => Guid.GetHashCode();
    }
}
