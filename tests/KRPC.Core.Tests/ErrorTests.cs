/*
 * Checks the error record that a client gets when a procedure throws: service, exception name and
 * description, and a stack trace only while VerboseErrors is set. Argument mistakes are reported
 * under the KRPC service. KeptSettings puts the configuration back after each test.
 */
using Xunit;

namespace KRPC.Tests
{
    public class ErrorTests
    {
        [Fact]
        public void ErrorCarriesServiceExceptionDescriptionAndStackTrace ()
        {
            using (new KeptSettings ())
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                Configuration.Instance.VerboseErrors = true;
                var error = client.Call ("CoreTest", "Fail", Encode.String ("broken")).Results [0].Error;
                Assert.Equal ("CoreTest", error.Service);
                Assert.Equal ("CoreTestException", error.Exception);
                Assert.Equal ("broken", error.Description);
                Assert.Contains ("CoreTest.Fail", error.StackTrace);
            }
        }

        [Fact]
        public void StackTraceOnlyWhenVerboseAndSystemExceptionsAreTheKRPCServices ()
        {
            using (new KeptSettings ())
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                Configuration.Instance.VerboseErrors = false;
                var error = client.Call ("CoreTest", "Fail", Encode.String ("broken")).Results [0].Error;
                Assert.Equal ("broken", error.Description);
                Assert.Equal ("", error.StackTrace);
                // Fail called without its one argument fails in the dispatcher rather than in
                // CoreTest, so the error names KRPC and ArgumentException.
                var missing = client.Call ("CoreTest", "Fail").Results [0].Error;
                Assert.Equal ("KRPC", missing.Service);
                Assert.Equal ("ArgumentException", missing.Exception);
            }
        }
    }
}
