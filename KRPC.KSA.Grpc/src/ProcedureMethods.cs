using System;
using System.Text;
using System.Threading.Tasks;
using Grpc.AspNetCore.Server.Model;
using Grpc.Core;
using KRPC.Server;
using KRPC.Service;
using KRPC.Service.Messages;
using KRPC.Service.Scanner;
using KRPC.Utils;

namespace KRPC.KSA.Grpc
{
    /// <summary>
    /// Turns the reflected procedures into gRPC methods, so that the framework
    /// can find and serve them like any other gRPC service.
    /// </summary>
    sealed class ProcedureMethods : IServiceMethodProvider<ProcedureMethods.Service>
    {
        /// <summary>
        /// The service the framework is handed, and otherwise ignores: every
        /// call is answered by looking the procedure up instead.
        /// </summary>
        public sealed class Service
        { }

        /// <summary>
        /// Identity marshaller. Bodies stay raw protobuf bytes, and ProtoCodec decodes them on the
        /// main thread.
        /// </summary>
        static readonly Marshaller<byte[]> bytes = Marshallers.Create (x => x, x => x);

        readonly GrpcServer server;

        public ProcedureMethods (GrpcServer server)
        {
            this.server = server;
        }

        public int Count { get; private set; }

        public void OnServiceMethodDiscovery (ServiceMethodProviderContext<Service> context)
        {
            // Reset so that repeated discovery does not add to an old count.
            Count = 0;
            foreach (var service in Services.Instance.Signatures.Values)
            {
                if (service.Name == "KRPC")
                    continue;
                // For example, service SpaceCenter with procedure Vessel_get_Name becomes
                // krpc.spacecenter.VesselService/GetName, and get_UT becomes
                // krpc.spacecenter.SpaceCenterService/GetUT.
                var prefix = $"krpc.{service.Name.ToLowerInvariant ()}.";
                foreach (var procedure in service.Procedures.Values)
                {
                    if (!ProtoCodec.IsSupported (procedure, out var reason))
                    {
                        Logger.WriteLine ($"gRPC server: skipping {procedure.FullyQualifiedName}, {reason}", Logger.Severity.Warning);
                        continue;
                    }
                    var (serviceName, methodName) = GrpcName (service.Name, procedure.Name);
                    var method = new Method<byte[], byte[]> (
                        MethodType.Unary, prefix + serviceName + "Service", methodName, bytes, bytes);
                    context.AddUnaryMethod (
                        method,
                        Array.Empty<object> (),
                        (_, request, call) => Invoke (procedure, request, call));
                    Count++;
                }
            }
        }

        /// <summary>
        /// How a procedure is named over gRPC.
        /// <para>A procedure that belongs to a class, such as
        /// <c>Class_Method</c>, <c>Class_get_Name</c> or <c>Class_static_Method</c>,
        /// goes under a gRPC service named after the class. Property accessors
        /// become <c>Get...</c> and <c>Set...</c> methods.</para>
        /// </summary>
        internal static (string service, string method) GrpcName (string service, string procedure)
        {
            // Examples: Vessel_get_Name gives (Vessel, GetName), Vessel_static_Make gives (Vessel,
            // Make), and WarpTo gives (service, WarpTo).
            var parts = procedure.Split ('_');
            // A procedure that belongs to no class stays under the service.
            var owner = service;
            int first = 0;
            // A leading get or set marks a property of the service itself, not a class.
            if (parts.Length > 1 && parts [0] is not "get" and not "set")
            {
                owner = parts [0];
                first = 1;
            }
            return parts [first] switch
            {
                "get" => (owner, "Get" + parts [first + 1]),
                "set" => (owner, "Set" + parts [first + 1]),
                "static" => (owner, parts [first + 1]),
                _ => (owner, parts [first])
            };
        }

        Task<byte[]> Invoke (ProcedureSignature procedure, byte[] request, ServerCallContext context)
        {
            // The header is optional, and a missing one gives an empty name. Only the first call
            // on a connection sets the name, because later calls reuse the client.
            var clientName = context.RequestHeaders.GetValue ("krpc-client-name") ?? string.Empty;
            // The connection id ties every call on one HTTP/2 connection to a single client.
            var client = server.GetClient (context.GetHttpContext ().Connection.Id, clientName, context.Peer);
            var call = new PendingCall (procedure, request);
            client.Enqueue (call);
            // The gRPC call stays open until the main thread completes or fails this task.
            return call.Result;
        }

        /// <summary>
        /// Encodes the framework's response for a procedure, or reports how to
        /// fail when there is no value to send.
        /// </summary>
        public static byte[]? EncodeResponse (ProcedureSignature procedure, Response response, out (StatusCode code, string message, Metadata trailers)? status)
        {
            Error? error = null;
            if (response.HasError)
                error = response.Error;
            else if (response.Results.Count != 1)
                error = new Error ($"Expected 1 result, got {response.Results.Count}", string.Empty);
            else if (response.Results [0].HasError)
                error = response.Results [0].Error;

            if (error is not null)
            {
                status = ErrorStatus (error);
                return null;
            }

            status = null;
            return ProtoCodec.EncodeResponse (procedure, response.Results [0].Value!);
        }

        static (StatusCode code, string message, Metadata trailers) ErrorStatus (Error error)
        {
            // Matched on the exception's name. Any other name maps to Unknown.
            var code = error.Exception switch
            {
                "ArgumentException" or "ArgumentNullException" or "ArgumentOutOfRangeException" => StatusCode.InvalidArgument,
                "InvalidOperationException" => StatusCode.FailedPrecondition,
                _ => StatusCode.Unknown
            };
            var trailers = new Metadata ();
            // Empty fields add no trailer.
            if (!string.IsNullOrEmpty (error.Service))
                trailers.Add ("krpc-error-service", error.Service);
            if (!string.IsNullOrEmpty (error.Exception))
                trailers.Add ("krpc-error-name", error.Exception);
            if (!string.IsNullOrEmpty (error.StackTrace))
                trailers.Add ("krpc-error-stack-trace-bin", Encoding.UTF8.GetBytes (error.StackTrace));
            return (code, error.Description, trailers);
        }
    }
}
