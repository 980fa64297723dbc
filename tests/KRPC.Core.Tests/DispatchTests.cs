/*
 * Checks how the server dispatches calls to TestService, a service found by scanning this test
 * assembly. Arguments are decoded by position, defaults fill in missing ones, and unknown
 * procedures or services give errors. A null argument crosses only where the procedure allows it.
 */
using KRPC.Service.Attributes;
using Xunit;

namespace KRPC.Tests
{
    /// <summary>
    /// A service that the scanner finds in this assembly.
    /// </summary>
    [KRPCService]
    public static class TestService
    {
        /// <summary>
        /// y defaults to 5, so a call with only x = 2 returns 7; x has no default, so a call
        /// without it gives an argument error.
        /// </summary>
        [KRPCProcedure]
        public static int Add (int x, int y = 5)
        {
            return x + y;
        }

        /// <summary>
        /// Nullable = true lets a null argument in and a null result out; Length lacks it, so a
        /// null argument there is an error.
        /// </summary>
        [KRPCProcedure (Nullable = true)]
        public static string Echo (string value = null)
        {
            return value;
        }

        [KRPCProcedure]
        public static string Length (string value)
        {
            return value.Length.ToString ();
        }
    }

    public class DispatchTests
    {
        [Fact]
        public void ArgumentsAreDecodedAndDefaultsApplied ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Val");
                Assert.Equal (5, Encode.ToSInt32 (client.Call ("TestService", "Add", Encode.SInt32 (2), Encode.SInt32 (3)).Results [0].Value));
                Assert.Equal (7, Encode.ToSInt32 (client.Call ("TestService", "Add", Encode.SInt32 (2)).Results [0].Value));
                // With no arguments, x has nothing to fall back on, and the error's exception name
                // starts with Argument.
                var missing = client.Call ("TestService", "Add").Results [0].Error;
                Assert.NotNull (missing);
                Assert.StartsWith ("Argument", missing.Exception);
            }
        }

        [Fact]
        public void UnknownProcedureGivesAnError ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Val");
                var error = client.Call ("TestService", "Subtract").Results [0].Error;
                Assert.NotNull (error);
                Assert.Contains ("Subtract", error.Description);
                // A wrong service name is an error as well.
                Assert.NotNull (client.Call ("NoSuchService", "Add").Results [0].Error);
            }
        }

        [Fact]
        public void NullCrossesOnlyWhereNullable ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Val");
                // The arguments are built by hand to send IsNull, because Client.Call drops null
                // arguments instead of sending them.
                var nullArgument = new Schema.KRPC.ProcedureCall { Service = "TestService", Procedure = "Echo" };
                nullArgument.Arguments.Add (new Schema.KRPC.Argument { Position = 0, IsNull = true });
                var request = new Schema.KRPC.Request ();
                request.Calls.Add (nullArgument);
                var refused = new Schema.KRPC.ProcedureCall { Service = "TestService", Procedure = "Length" };
                refused.Arguments.Add (new Schema.KRPC.Argument { Position = 0, IsNull = true });
                request.Calls.Add (refused);
                client.Send (new Schema.KRPC.Message { Request = request });
                // Both calls share one request, so the single response holds their results in call
                // order.
                var response = client.Receive ().Response;
                Assert.Null (response.Results [0].Error);
                Assert.True (response.Results [0].IsNull);
                Assert.NotNull (response.Results [1].Error);
                Assert.Equal ("hi", Encode.ToString (client.Call ("TestService", "Echo", Encode.String ("hi")).Results [0].Value));
            }
        }
    }
}
