using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Grpc.Core;
using KRPC.Server;
using KRPC.Service.Messages;

namespace KRPC.KSA.Grpc
{
    /// <summary>
    /// A gRPC server's stream of requests: shaped like a message stream, but the
    /// messages arrive a call at a time instead of in a sequence.
    /// </summary>
    sealed class GrpcStream : IMessageStream
    {
        readonly GrpcClient client;

        /// <summary>
        /// Calls whose request messages have come off the wire. Wrapping one of
        /// these into a KRPC <see cref="Request"/> happens on the main thread.
        /// </summary>
        public ConcurrentQueue<PendingCall> Incoming { get; } = new();

        /// <summary>
        /// Calls the framework has read but not yet answered, which the response
        /// for is encoded after. Read and Write come on one thread, so this
        /// needs no lock.
        /// </summary>
        readonly Queue<PendingCall> inFlight = new();

        public GrpcStream(GrpcClient client)
        {
            this.client = client;
        }

        public bool DataAvailable
        {
            get
            {
                // Decode as we go, so that frames that don't form a known
                // request are answered as such rather than left to hang.
                while (Incoming.TryPeek(out var call))
                {
                    // Already decoded by an earlier check, so it is not decoded again.
                    if (call.Request is not null)
                        return true;
                    try
                    {
                        call.Request = ProtoCodec.DecodeRequest(call.Procedure, call.Message);
                        return true;
                    }
                    catch (Exception e)
                    {
                        // Taken off the queue before failing, so the loop moves on to the next
                        // call.
                        Incoming.TryDequeue(out _);
                        call.Fail(StatusCode.InvalidArgument, $"Failed to decode the request: {e.Message}");
                    }
                }
                return false;
            }
        }

        public Request Read()
        {
            // Goes through DataAvailable so that the head of the queue is decoded. It throws when
            // nothing decodable is waiting.
            if (!DataAvailable || !Incoming.TryDequeue(out var call))
                throw new InvalidOperationException("No request to read");
            // Write answers the oldest call read, so responses must come back in the same order as
            // the reads.
            inFlight.Enqueue(call);
            // Counts only the request payload, not HTTP/2 or gRPC framing. Undecodable calls are
            // never counted.
            BytesRead += (ulong)call.Message.Length;
            call.Request!.Arrived = call.Arrived;
            return call.Request;
        }

        public void Write(Response value)
        {
            // A response with nothing in flight, such as one after FailInFlight, is dropped.
            if (inFlight.Count == 0)
                return;
            var call = inFlight.Dequeue();
            try
            {
                var bytes = ProcedureMethods.EncodeResponse(call.Procedure, value, out var status);
                if (status is { } fail)
                    call.Fail(fail.code, fail.message, fail.trailers);
                else
                {
                    BytesWritten += (ulong)bytes!.Length;
                    call.Complete(bytes);
                }
            }
            catch (Exception e)
            {
                call.Fail(StatusCode.Internal, $"Failed to encode the response: {e.Message}");
            }
        }

        /// <summary>
        /// Fails the calls the framework never got an answer to.
        /// </summary>
        public void FailInFlight()
        {
            while (inFlight.Count > 0)
                inFlight.Dequeue().Fail(StatusCode.Unavailable, "The client disconnected");
        }

        /// <summary>
        /// Drops the connection.
        /// </summary>
        public void Close() => client.Close();

        public ulong BytesRead { get; private set; }
        public ulong BytesWritten { get; private set; }

        public void ClearStats()
        {
            BytesRead = 0;
            BytesWritten = 0;
        }

        /// <summary>
        /// Unary calls have nowhere to send stream updates or removals, so both are discarded.
        /// </summary>
        public void Write(KRPC.Service.Messages.StreamUpdate value) { }

        public void StreamRemoved(ulong id) { }

        /// <summary>
        /// The reason and message are not sent on. Pending calls fail as Unavailable through Close.
        /// </summary>
        public void Disconnect(DisconnectReason reason, string message) => client.Close();
    }
}
