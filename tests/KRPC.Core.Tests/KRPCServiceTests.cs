/*
 * Tests the built-in KRPC service through a running server and connected clients. They check the
 * service listing that GetServices returns for the KRPC and CoreTest services, and that Paused
 * reads and writes the host's pause hooks. They also cover the tick hold, where one client steps
 * frames one at a time, the hold's release after TickHoldTimeout, and the count of game state
 * loads. Each test opens its own server and clients in using blocks, so both are disposed even
 * when an assertion fails.
 */
using System.Linq;
using System.Threading;
using KRPC.Schema.KRPC;
using KRPC.Service;
using Xunit;
using TypeCode = KRPC.Schema.KRPC.Type.Types.TypeCode;

namespace KRPC.Tests
{
    public class KRPCServiceTests
    {
        [Fact]
        public void ServicesDescribeTheBuiltInCallsAndEveryMember ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                // GetServices returns one result whose value is an encoded Services message, so it
                // is parsed here rather than read as a plain value.
                var services = Schema.KRPC.Services.Parser.ParseFrom (client.Call ("KRPC", "GetServices").Results [0].Value);
                var krpc = services.Services_.Single (x => x.Name == "KRPC");
                // Ordinal order puts upper-case names before lower-case ones, which is why the
                // get_ and set_ property procedures come last in this list.
                Assert.Equal (new [] {
                    "AddStream", "Expression_static_StateVariable", "GetServices", "HoldTick", "NextTick",
                    "ReleaseTick", "RemoveStream", "get_GameStateLoads", "get_Paused", "set_Paused"
                }, krpc.Procedures.Select (x => x.Name).OrderBy (x => x, System.StringComparer.Ordinal));
                // Only the two stream procedures are marked internal; the rest of the KRPC
                // procedures are listed as public.
                Assert.Equal (new [] { "AddStream", "RemoveStream" }, krpc.Procedures.Where (x => x.Internal).Select (x => x.Name).OrderBy (x => x));
                Assert.Equal (new [] { "Expression", "Type" }, krpc.Classes.Select (x => x.Name).OrderBy (x => x));
                Assert.Empty (krpc.Enumerations);
                Assert.Empty (krpc.Structs);
                var addStream = krpc.Procedures.Single (x => x.Name == "AddStream");
                // AddStream takes exactly one parameter, a whole procedure call, and returns a
                // stream, so Single also checks the parameter count.
                Assert.Equal (TypeCode.ProcedureCall, addStream.Parameters.Single ().Type.Code);
                Assert.Equal (TypeCode.Stream, addStream.ReturnType.Code);
                Assert.Equal (TypeCode.Services, krpc.Procedures.Single (x => x.Name == "GetServices").ReturnType.Code);

                var test = services.Services_.Single (x => x.Name == "CoreTest");
                Assert.Equal (new [] { "Probe" }, test.Classes.Select (x => x.Name));
                var mode = test.Enumerations.Single ();
                Assert.Equal ("Mode", mode.Name);
                // Enumeration values keep their declared numbers, so the gap between 0 and 4 must
                // survive into the listing.
                Assert.Equal (new [] { "Off:0", "On:4" }, mode.Values.Select (x => x.Name + ":" + x.Value));
                var pair = test.Structs.Single ();
                Assert.Equal (new [] { "A:Sint32", "B:String" }, pair.Fields.Select (x => x.Name + ":" + x.Type.Code));
                var describe = test.Procedures.Single (x => x.Name == "Describe");
                Assert.Equal (TypeCode.Struct, describe.Parameters [0].Type.Code);
                Assert.Equal ("Pair", describe.Parameters [0].Type.Name);
                Assert.False (describe.Parameters [0].HasDefaultValue);
                Assert.Equal (TypeCode.Enumeration, describe.Parameters [1].Type.Code);
                // The default of the enumeration parameter is encoded as a signed 32-bit value; 4
                // is the value listed for On.
                Assert.Equal (4, Encode.ToSInt32 (describe.Parameters [1].DefaultValue));
                // The third parameter is both nullable and has a default, while the struct
                // parameter is neither.
                Assert.True (describe.Parameters [2].Type.Nullable);
                Assert.True (describe.Parameters [2].HasDefaultValue);
                Assert.False (describe.Parameters [0].Type.Nullable);
                var name = test.Procedures.Single (x => x.Name == "Probe_get_Name");
                // A property getter on a class becomes a procedure whose only parameter, named
                // this, has the class type with its service and name.
                Assert.Equal ("this", name.Parameters.Single ().Name);
                Assert.Equal ("CoreTest", name.Parameters.Single ().Type.Service);
                Assert.Equal ("Probe", name.Parameters.Single ().Type.Name);
                Assert.Contains (test.Procedures, x => x.Name == "Probe_static_Create");
            }
        }

        [Fact]
        public void PausedGoesThroughTheHost ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                var paused = false;
                // The three static hooks stand in for the host, so the calls below change only
                // this local flag.
                CallContext.IsPaused = () => paused;
                CallContext.Pause = () => paused = true;
                CallContext.Unpause = () => paused = false;
                try {
                    Assert.Null (client.Call ("KRPC", "set_Paused", Values.Bool (true)).Results [0].Error);
                    Assert.True (paused);
                    Assert.True (Values.ToBool (client.Call ("KRPC", "get_Paused").Results [0].Value));
                    Assert.Null (client.Call ("KRPC", "set_Paused", Values.Bool (false)).Results [0].Error);
                    Assert.False (paused);
                    Assert.False (Values.ToBool (client.Call ("KRPC", "get_Paused").Results [0].Value));
                } finally {
                    // The hooks are static and shared with every other test, so they are cleared
                    // even when an assertion fails.
                    CallContext.IsPaused = null;
                    CallContext.Pause = null;
                    CallContext.Unpause = null;
                }
                // Without hooks, reading Paused gives false and setting it fails with
                // InvalidOperationException.
                Assert.False (Values.ToBool (client.Call ("KRPC", "get_Paused").Results [0].Value));
                Assert.Equal ("InvalidOperationException", client.Call ("KRPC", "set_Paused", Values.Bool (true)).Results [0].Error.Exception);
            }
        }

        [Fact]
        public void HolderStepsTheFramesOneAtATimeWhileOthersAreServed ()
        {
            using (var server = new Running ())
            using (var holder = new Client (server.Port))
            using (var other = new Client (server.Port)) {
                holder.Connect ("Jeb");
                other.Connect ("Bill");
                Assert.Null (holder.Call ("KRPC", "HoldTick").Results [0].Error);
                try {
                    // Frames is written by the server's thread, so it is read with Volatile.Read.
                    var frames = Volatile.Read (ref server.Frames);
                    for (int i = 1; i <= 3; i++) {
                        Assert.Null (holder.Call ("KRPC", "NextTick").Results [0].Error);
                        // Each NextTick advances the frame count by exactly one, for example 3
                        // steps from a start of 10 give 11, 12 and 13.
                        Assert.Equal (frames + i, Volatile.Read (ref server.Frames));
                    }
                    // A call from another client is still served while the hold is in place, but
                    // that client may neither take the hold nor step it.
                    Assert.Null (other.Call ("CoreTest", "get_Value").Results [0].Error);
                    Assert.Equal ("InvalidOperationException", other.Call ("KRPC", "HoldTick").Results [0].Error.Exception);
                    Assert.Equal ("InvalidOperationException", other.Call ("KRPC", "NextTick").Results [0].Error.Exception);
                    Assert.Equal (frames + 3, Volatile.Read (ref server.Frames));
                } finally {
                    // The hold is released in finally so that a failed assertion does not leave
                    // the server stepping only on request.
                    Assert.Null (holder.Call ("KRPC", "ReleaseTick").Results [0].Error);
                }
                // After the release, frames run again without any call.
                Values.WaitFrames (server, 3);
            }
        }

        [Fact]
        public void HoldThatIsNotSteppedIsReleasedAfterTheTimeout ()
        {
            using (new KeptSettings ())
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                // The timeout is set after connecting, and the hold is then left unstepped while
                // three frames pass.
                Configuration.Instance.TickHoldTimeout = 1000;
                Assert.Null (client.Call ("KRPC", "HoldTick").Results [0].Error);
                Values.WaitFrames (server, 3);
                // Once the hold has lapsed, NextTick from the former holder is refused.
                Assert.Equal ("InvalidOperationException", client.Call ("KRPC", "NextTick").Results [0].Error.Exception);
            }
        }

        [Fact]
        public void GameStateLoadsCountsTheLoads ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                var loads = Values.ToUInt32 (client.Call ("KRPC", "get_GameStateLoads").Results [0].Value);
                GameState.Changed ();
                GameState.Changed ();
                // Each GameState.Changed adds exactly one to GameStateLoads.
                Assert.Equal (loads + 2, Values.ToUInt32 (client.Call ("KRPC", "get_GameStateLoads").Results [0].Value));
                client.Call ("CoreTest", "Sweep");
            }
        }
    }
}
