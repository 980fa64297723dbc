/*
 * Tests streams end to end against a running server: each test starts a server, connects a client,
 * and drives procedures through the Streaming helper, which runs calls and waits for stream
 * updates. Stream ids come from decoding the AddStream result as a Stream message. Tests wait a
 * few server frames and then check that no update is pending, so an update that should not exist
 * fails them.
 */
using System.Linq;
using Google.Protobuf;
using KRPC.Schema.KRPC;
using Xunit;

namespace KRPC.Tests
{
    public class StreamTests
    {
        /// <summary>
        /// Serializes the description of a call so it can be passed as the argument of KRPC
        /// AddStream.
        /// </summary>
        static ByteString StreamOf (string service, string procedure, params ByteString[] arguments)
        {
            return Streaming.Call (service, procedure, arguments).ToByteString ();
        }

        [Fact]
        public void StreamSendsChangesAndAnnouncesItsRemoval ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                var calls = new Streaming (client);
                // The value is set before the stream exists, so the stream's first update must
                // carry 5.
                Assert.Null (calls.Run ("CoreTest", "set_Value", Encode.SInt32 (5)).Error);
                var added = calls.Run ("KRPC", "AddStream", StreamOf ("CoreTest", "get_Value"));
                Assert.Null (added.Error);
                // The AddStream result is a Stream message; its id tags every later update and
                // removal for this stream.
                var id = Stream.Parser.ParseFrom (added.Value).Id;
                // Single asserts the update holds exactly one result, so a duplicate or second
                // result fails here.
                var first = calls.NextUpdate ().Results.Single ();
                Assert.Equal (id, first.Id);
                Assert.Equal (5, Encode.ToSInt32 (first.Result.Value));
                // An unchanged value is not sent again.
                Values.WaitFrames (server, 3);
                Assert.Null (calls.Run ("CoreTest", "set_Value", Encode.SInt32 (6)).Error);
                // After the idle frames, the next update must be the change to 6, not a resend of
                // 5.
                var second = calls.NextUpdate ().Results.Single ();
                Assert.Equal (id, second.Id);
                Assert.Equal (6, Encode.ToSInt32 (second.Result.Value));
                Assert.Null (calls.Run ("KRPC", "RemoveStream", Values.UInt64 (id)).Error);
                // Removal is announced in an update of its own, with no results and the id in
                // Removed.
                var removal = calls.NextUpdate ();
                Assert.Empty (removal.Results);
                Assert.Equal (new [] { id }, removal.Removed);
                // Once removed, changing the value and waiting must leave nothing for the client
                // to read.
                Values.WaitFrames (server, 3);
                Assert.Null (calls.Run ("CoreTest", "set_Value", Encode.SInt32 (7)).Error);
                Values.WaitFrames (server, 3);
                Assert.False (Streaming.Pending (client));
            }
        }

        [Fact]
        public void CallsThatCannotBeStreamedAreRefused ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                var calls = new Streaming (client);
                var refused = new [] {
                    StreamOf ("KRPC", "HoldTick"), StreamOf ("KRPC", "NextTick"), StreamOf ("KRPC", "ReleaseTick"),
                    StreamOf ("KRPC", "AddStream"), StreamOf ("KRPC", "Expression_static_StateVariable", Encode.String ("x")),
                    StreamOf ("CoreTest", "Signal")
                };
                foreach (var call in refused) {
                    var error = calls.Run ("KRPC", "AddStream", call).Error;
                    Assert.NotNull (error);
                    Assert.Equal ("InvalidOperationException", error.Exception);
                    Assert.Contains ("cannot be streamed", error.Description);
                }
                // An unknown procedure fails too, but only the presence of an error is checked,
                // not its type.
                Assert.NotNull (calls.Run ("KRPC", "AddStream", StreamOf ("CoreTest", "NoSuchProcedure")).Error);
                // No stream exists with the id ulong.MaxValue, so removing it is an argument
                // error.
                Assert.Equal ("ArgumentException", calls.Run ("KRPC", "RemoveStream", Values.UInt64 (ulong.MaxValue)).Error.Exception);
                Values.WaitFrames (server, 3);
                // None of the refused calls may have created a stream, so no update arrives.
                Assert.False (Streaming.Pending (client));
            }
        }

        [Fact]
        public void StreamOfAYieldingCallUpdatesOnceItReturnsAndErrorsAreSent ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                var calls = new Streaming (client);
                // With the gate closed, WaitForGate does not return, so the stream has no result
                // to send.
                Assert.Null (calls.Run ("CoreTest", "set_Gate", Values.Bool (false)).Error);
                var id = Stream.Parser.ParseFrom (calls.Run ("KRPC", "AddStream", StreamOf ("CoreTest", "WaitForGate")).Value).Id;
                Values.WaitFrames (server, 3);
                Assert.False (Streaming.Pending (client));
                Assert.Null (calls.Run ("CoreTest", "set_Gate", Values.Bool (true)).Error);
                // Opening the gate lets the call finish; its return value, 42, arrives as the
                // stream's first update.
                var result = calls.NextUpdate ().Results.Single ();
                Assert.Equal (id, result.Id);
                Assert.Equal (42, Encode.ToSInt32 (result.Result.Value));
                calls.Run ("KRPC", "RemoveStream", Values.UInt64 (id));
                // A stream whose call throws still gets an id; the exception's name and message
                // are delivered as the stream's result.
                var failing = Stream.Parser.ParseFrom (calls.Run ("KRPC", "AddStream", StreamOf ("CoreTest", "Fail", Encode.String ("no"))).Value).Id;
                var error = calls.NextResult (failing).Error;
                Assert.Equal ("CoreTestException", error.Exception);
                Assert.Equal ("no", error.Description);
                calls.Run ("KRPC", "RemoveStream", Values.UInt64 (failing));
            }
        }
    }
}
