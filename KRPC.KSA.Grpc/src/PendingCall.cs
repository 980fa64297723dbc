using System.Diagnostics;
using System.Threading.Tasks;
using Grpc.Core;
using KRPC.Server;
using KRPC.Service.Messages;
using KRPC.Service.Scanner;

namespace KRPC.KSA.Grpc
{
    /// <summary>
    /// A request received over gRPC, plus the task that delivers its result.
    /// </summary>
    sealed class PendingCall
    {
        /// <summary>
        /// Continuations run asynchronously so that completing a call on the main thread never runs
        /// the gRPC response path inline on that thread. TrySet makes a second completion or
        /// failure a no-op.
        /// </summary>
        readonly TaskCompletionSource<byte[]> result = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public PendingCall(ProcedureSignature procedure, byte[] message)
        {
            Procedure = procedure;
            Message = message;
            // Stamped when the request comes off the wire, not when the main loop reads it. Read
            // copies it onto the decoded Request.
            Arrived = Stopwatch.GetTimestamp();
        }

        /// <summary><see cref="Stopwatch.GetTimestamp"/> when the call arrived.</summary>
        public long Arrived { get; }

        public ProcedureSignature Procedure { get; }
        public byte[] Message { get; }

        /// <summary>
        /// The decoded request, filled in the first time the framework looks at it.
        /// </summary>
        public Request Request { get; set; }

        public Task<byte[]> Result => result.Task;

        /// <summary>
        /// Completes the call with an encoded result message.
        /// </summary>
        public void Complete(byte[] response) => result.TrySetResult(response);

        /// <summary>
        /// Fails the call with a gRPC status.
        /// </summary>
        public void Fail(StatusCode code, string message, Metadata? trailers = null) =>
            result.TrySetException(new RpcException(new Status(code, message), trailers ?? new Metadata()));
    }
}
