using System;
using System.Linq;
using System.Text;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// The gRPC server, made by the mod from a settings file and called as a gRPC client
    /// does: each procedure a unary method, its message fields the parameters in order.
    /// </summary>
    public class GrpcTests
    {
        static readonly Marshaller<byte[]> Raw = Marshallers.Create (x => x, x => x);

        static Method<byte[], byte[]> Method (string service, string method) =>
            new Method<byte[], byte[]> (MethodType.Unary, service, method, Raw, Raw);

        static byte[] Call (CallInvoker invoker, string service, string method, byte[] request)
        {
            var options = new CallOptions (new Metadata { { "krpc-client-name", "Tests" } }, DateTime.UtcNow.AddSeconds (10));
            return invoker.BlockingUnaryCall (Method (service, method), null, options, request);
        }

        /// <summary>
        /// A message of one field.
        /// </summary>
        static byte[] Field (Action<CodedOutputStream> write)
        {
            var buffer = new System.IO.MemoryStream ();
            var output = new CodedOutputStream (buffer);
            write (output);
            output.Flush ();
            return buffer.ToArray ();
        }

        /// <summary>
        /// The game time comes back in field 1 and runs on; an object id given back is taken as
        /// an argument; a bad argument fails with InvalidArgument and names its exception, a refused
        /// operation with FailedPrecondition; the flight software's trap, a struct that may be null,
        /// is served.
        /// </summary>
        [Fact]
        public void GrpcServerServesTheGameAndMapsErrors ()
        {
            var port = Game.FreePort ();
            using var game = new Game ("[[servers]]\nname = \"gRPC\"\nprotocol = \"gRPC\"\ngrpc_port = " + port + "\n");
            using var channel = GrpcChannel.ForAddress ("http://127.0.0.1:" + port);
            var invoker = channel.CreateCallInvoker ();

            double UT ()
            {
                var input = new CodedInputStream (Call (invoker, "krpc.ksa.KSAService", "GetUT", Array.Empty<byte> ()));
                Assert.Equal (WireFormat.MakeTag (1, WireFormat.WireType.Fixed64), input.ReadTag ());
                return input.ReadDouble ();
            }
            var before = UT ();
            game.Command ("run 10");
            Assert.True (UT () > before);

            var vehicle = new CodedInputStream (Call (invoker, "krpc.ksa.KSAService", "GetActiveVehicle", Array.Empty<byte> ()));
            Assert.Equal (WireFormat.MakeTag (1, WireFormat.WireType.LengthDelimited), vehicle.ReadTag ());
            var id = vehicle.ReadBytes ();
            var name = new CodedInputStream (Call (invoker, "krpc.ksa.VehicleService", "GetName", Field (x => { x.WriteTag (1, WireFormat.WireType.LengthDelimited); x.WriteBytes (id); })));
            Assert.Equal (WireFormat.MakeTag (1, WireFormat.WireType.LengthDelimited), name.ReadTag ());
            Assert.Equal ("Kitty I", name.ReadString ());

            var error = Assert.Throws<RpcException> (() =>
                Call (invoker, "krpc.ksa.DebugService", "RunCommand", Field (x => { x.WriteTag (1, WireFormat.WireType.LengthDelimited); x.WriteString (" "); })));
            Assert.Equal (StatusCode.InvalidArgument, error.StatusCode);
            Assert.Equal ("The command is empty", error.Status.Detail);
            Assert.Equal ("ArgumentException", error.Trailers.GetValue ("krpc-error-name"));
            // A system exception counts as the built-in service's.
            Assert.Equal ("KRPC", error.Trailers.GetValue ("krpc-error-service"));

            // The flight software is off: a refused operation is a failed precondition.
            var refused = Assert.Throws<RpcException> (() =>
                Call (invoker, "krpc.kfs.KFSService", "Computer", Field (x => { x.WriteTag (1, WireFormat.WireType.LengthDelimited); x.WriteBytes (id); })));
            Assert.Equal (StatusCode.FailedPrecondition, refused.StatusCode);
            Assert.Equal ("InvalidOperationException", refused.Trailers.GetValue ("krpc-error-name"));

            // Switched on, the computer is given, and its trap, a struct that may be null, is none.
            Call (invoker, "krpc.kfs.KFSService", "SetAvailable", Field (x => { x.WriteTag (1, WireFormat.WireType.Varint); x.WriteBool (true); }));
            var computer = new CodedInputStream (Call (invoker, "krpc.kfs.KFSService", "Computer", Field (x => { x.WriteTag (1, WireFormat.WireType.LengthDelimited); x.WriteBytes (id); })));
            Assert.Equal (WireFormat.MakeTag (1, WireFormat.WireType.LengthDelimited), computer.ReadTag ());
            var computerId = computer.ReadBytes ();
            Assert.Empty (Call (invoker, "krpc.kfs.ComputerService", "GetTrap", Field (x => { x.WriteTag (1, WireFormat.WireType.LengthDelimited); x.WriteBytes (computerId); })));
        }
    }
}
