using KRPC.Schema.KRPC;
using Xunit;

namespace KRPC.Tests
{
    public class PauseTests
    {
        /// <summary>
        /// With pause_server_with_game on, a request waits while the game is paused, and is
        /// served once it runs again.
        /// </summary>
        [Fact]
        public void RequestsWaitWhileTheGameIsPaused ()
        {
            var port = Game.FreePort ();
            using var game = new Game (Game.SettingsWith (port, "pause_server_with_game = true"));
            using var client = new Client (port);
            Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Pause test").Status);
            game.Command ("speed 0");
            Wire.Send (client, "KSA", "get_SimulationSpeed");
            game.Command ("run 10");
            Assert.False (Wire.Waiting (client));
            game.Command ("speed 2");
            var result = client.Receive ().Response.Results [0];
            Assert.Equal (2f, Wire.ToFloat (result.Value));
        }

        /// <summary>
        /// The built-in service's Paused pauses the game and resumes it at the speed it ran at,
        /// also when paused twice; with no pause of its own before, it resumes at normal speed.
        /// </summary>
        [Fact]
        public void PausedPausesAndResumesAtTheFormerSpeed ()
        {
            var port = Game.FreePort ();
            using var game = new Game (Game.SettingsWith (port));
            using var client = new Client (port);
            Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Pause test").Status);
            game.Command ("speed 0");
            Wire.Call (client, "KRPC", "set_Paused", Wire.Bool (false));
            Assert.Equal (1f, Wire.ToFloat (Wire.Call (client, "KSA", "get_SimulationSpeed")));
            game.Command ("speed 3");
            Wire.Call (client, "KRPC", "set_Paused", Wire.Bool (true));
            Assert.True (Wire.ToBool (Wire.Call (client, "KRPC", "get_Paused")));
            Assert.Equal (0f, Wire.ToFloat (Wire.Call (client, "KSA", "get_SimulationSpeed")));
            Wire.Call (client, "KRPC", "set_Paused", Wire.Bool (true));
            Wire.Call (client, "KRPC", "set_Paused", Wire.Bool (false));
            Assert.False (Wire.ToBool (Wire.Call (client, "KRPC", "get_Paused")));
            Assert.Equal (3f, Wire.ToFloat (Wire.Call (client, "KSA", "get_SimulationSpeed")));
        }
    }
}
