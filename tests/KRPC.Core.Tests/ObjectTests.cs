/*
 * Tests how objects cross to clients as numeric ids. Probe objects are created, unloaded and
 * destroyed through CoreTest calls, and a Sweep call then forgets only the destroyed ones. Equal
 * Expression objects map to one id. Ids of the wrong class, unknown ids and id zero are each
 * refused with a distinct exception.
 */
using Xunit;

namespace KRPC.Tests
{
    public class ObjectTests
    {
        [Fact]
        public void ObjectsCrossAsIdsAndSweepDropsOnlyThoseThatAreGone ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                var dormant = client.Call ("CoreTest", "Probe_static_Create", Encode.String ("dormant")).Results [0].Value;
                var gone = client.Call ("CoreTest", "Probe_static_Create", Encode.String ("gone")).Results [0].Value;
                Assert.NotEqual (dormant, gone);
                Assert.Equal ("gone", Encode.ToString (client.Call ("CoreTest", "Probe_get_Name", gone).Results [0].Value));
                // Unload and Destroy differ in what Sweep does afterwards: the unloaded probe
                // still resolves, while the destroyed one does not.
                Assert.Null (client.Call ("CoreTest", "Probe_Unload", dormant).Results [0].Error);
                Assert.Null (client.Call ("CoreTest", "Probe_Destroy", gone).Results [0].Error);
                Assert.Null (client.Call ("CoreTest", "Sweep").Results [0].Error);
                Assert.Equal ("dormant", Encode.ToString (client.Call ("CoreTest", "Probe_get_Name", dormant).Results [0].Value));
                var error = client.Call ("CoreTest", "Probe_get_Name", gone).Results [0].Error;
                Assert.Equal ("ObjectDestroyedException", error.Exception);
                // The destroyed-object error is reported as coming from the KRPC service, not from
                // CoreTest.
                Assert.Equal ("KRPC", error.Service);
            }
        }

        [Fact]
        public void EqualObjectsShareAnIdAndIdsOfNoObjectOfTheClassAreRefused ()
        {
            using (var server = new Running ())
            using (var client = new Client (server.Port)) {
                client.Connect ("Jeb");
                var x = client.Call ("KRPC", "Expression_static_StateVariable", Encode.String ("x")).Results [0].Value;
                // Two state variables of the same name are equal and so get the same id, while a
                // different name gets a new one.
                Assert.Equal (x, client.Call ("KRPC", "Expression_static_StateVariable", Encode.String ("x")).Results [0].Value);
                Assert.NotEqual (x, client.Call ("KRPC", "Expression_static_StateVariable", Encode.String ("y")).Results [0].Value);
                // An id that belongs to an Expression is refused as an argument where a Probe is
                // expected.
                Assert.Equal ("ArgumentException", client.Call ("CoreTest", "Probe_get_Name", x).Results [0].Error.Exception);
                Assert.Equal ("ArgumentException", client.Call ("CoreTest", "Probe_get_Name", Values.UInt64 (ulong.MaxValue)).Results [0].Error.Exception);
                // Id zero is refused as a null object, unlike an unknown id such as
                // ulong.MaxValue.
                Assert.Equal ("ArgumentNullException", client.Call ("CoreTest", "Probe_get_Name", Values.UInt64 (0)).Results [0].Error.Exception);
            }
        }
    }
}
