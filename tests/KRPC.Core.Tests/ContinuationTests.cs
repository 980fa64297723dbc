/*
 * Runs yielding CoreTest procedures through clients of a running server. A call that yields is run
 * again on later updates until it returns. A client's later requests wait behind it while other
 * clients are still served. A continuation's exception becomes the call's error.
 */
using System.Threading;
using Xunit;

namespace KRPC.Tests
{
    public class ContinuationTests
    {
        [Fact]
        public void YieldingCallReturnsOnALaterUpdateWhileOtherClientsAreServed ()
        {
            using (var server = new Running ())
            using (var waiting = new Client (server.Port))
            using (var other = new Client (server.Port)) {
                waiting.Connect ("Jeb");
                other.Connect ("Bill");
                Assert.Null (other.Call ("CoreTest", "set_Gate", Values.Bool (false)).Results [0].Error);
                Interlocked.Exchange (ref CoreTest.Polls, 0);
                Streaming.SendEach (waiting, Streaming.Call ("CoreTest", "WaitForGate"), Streaming.Call ("CoreTest", "get_Gate"));
                // Polls reaching 3 shows that the call has been rerun while the gate stays shut;
                // the loop fails after about 10000 one-millisecond sleeps.
                for (int i = 0; Volatile.Read (ref CoreTest.Polls) < 3; i++) {
                    Assert.True (i < 10000, "The call is not run again");
                    Thread.Sleep (1);
                }
                // The client's later request waits for the yielding one.
                Assert.False (Streaming.Pending (waiting));
                // The other client, still answered while the first call yields, opens the gate;
                // the next rerun returns 42, and only then do the waiting client's two responses
                // arrive, in the order sent.
                Assert.Null (other.Call ("CoreTest", "set_Gate", Values.Bool (true)).Results [0].Error);
                Assert.Equal (42, Encode.ToSInt32 (waiting.Receive ().Response.Results [0].Value));
                Assert.True (Values.ToBool (waiting.Receive ().Response.Results [0].Value));
            }
        }

        [Fact]
        public void ActionContinuationGivesNoValueAndAContinuationsExceptionIsTheError ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                // Both calls go in one request, so one response holds both results: CountDown
                // yields three times and then gives an empty value, while FailAfter yields twice
                // and then throws.
                Streaming.Send (client, Streaming.Call ("CoreTest", "CountDown", Encode.SInt32 (3)), Streaming.Call ("CoreTest", "FailAfter", Encode.SInt32 (2)));
                var response = client.Receive ().Response;
                Assert.Null (response.Results [0].Error);
                Assert.True (response.Results [0].Value.IsEmpty);
                var error = response.Results [1].Error;
                Assert.Equal ("CoreTest", error.Service);
                Assert.Equal ("CoreTestException", error.Exception);
                Assert.Equal ("late", error.Description);
            }
        }
    }
}
