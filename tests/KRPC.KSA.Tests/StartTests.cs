using System.Linq;
using KRPC.Schema.KRPC;
using Xunit;

namespace KRPC.Tests
{
    public class StartTests
    {
        /// <summary>
        /// A first start: the mod writes its default settings, starts the default server on its
        /// default port, and a client calls the built-in service and the game's, whose clock runs
        /// with the frames.
        /// </summary>
        [Fact]
        public void ModWritesItsDefaultsAndServesOnTheDefaultServer ()
        {
            Game.AssertNothingListens (50000);
            using var game = new Game ();
            var settings = game.Settings;
            Assert.True (settings.GetBoolean ("auto_start"));
            Assert.True (settings.GetBoolean ("auto_accept_connections"));
            Assert.False (settings.GetBoolean ("main_window_visible"));
            var server = Assert.IsType<Tomlet.Models.TomlTable> (Assert.Single (settings.GetArray ("servers").ArrayValues));
            Assert.Equal ("Default Server", server.GetString ("name"));
            Assert.Equal ("Protobuf_TCP", server.GetString ("protocol"));

            using var client = new Client (50000);
            Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Start test").Status);
            var services = Services.Parser.ParseFrom (Wire.Call (client, "KRPC", "GetServices"));
            Assert.Contains (services.Services_, x => x.Name == "KSA" && x.Procedures.Any (y => y.Name == "get_UT"));
            var before = Wire.ToDouble (Wire.Call (client, "KSA", "get_UT"));
            game.Command ("run 30");
            var after = Wire.ToDouble (Wire.Call (client, "KSA", "get_UT"));
            // 30 frames of 1/60 s each at speed 1, at least.
            Assert.True (after - before >= 0.5 - 1e-9, "UT went from " + before + " to " + after);
        }
    }
}
