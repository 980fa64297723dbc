using KRPC.Schema.KRPC;
using Xunit;

namespace KRPC.Tests
{
    public class PromptTests
    {
        /// <summary>
        /// With auto-accept off, each client is put to the player: Allow, Deny and "Allow (don't
        /// ask again)", one client at a time.
        /// </summary>
        [Fact]
        public void PlayerAnswersEachClientInTurn ()
        {
            var port = Game.FreePort ();
            using var game = new Game (Game.SettingsWith (port, "auto_accept_connections = false"));
            using var alice = new Client (port);
            Wire.Request (alice, "Alice");
            game.WaitFor ("'Alice' is attempting to connect from " + Wire.Address (alice));
            using var bob = new Client (port);
            Wire.Request (bob, "Bob");
            game.Command ("run 10");
            Assert.DoesNotContain ("Bob", game.Print ());
            Assert.False (Wire.Waiting (alice) || Wire.Waiting (bob));

            game.Command ("click Allow");
            Assert.Equal (ConnectionResponse.Types.Status.Ok, Wire.Answer (alice));
            game.WaitFor ("'Bob' is attempting to connect from " + Wire.Address (bob));
            game.Command ("click Deny");
            Assert.Equal (ConnectionResponse.Types.Status.Denied, Wire.Answer (bob));

            using var carol = new Client (port);
            Wire.Request (carol, "Carol");
            game.WaitFor ("'Carol' is attempting");
            game.Command ("click Allow (don't ask again)");
            Assert.Equal (ConnectionResponse.Types.Status.Ok, Wire.Answer (carol));
            Assert.True (game.Settings.GetBoolean ("auto_accept_connections"));
            using var dave = new Client (port);
            Assert.Equal (ConnectionResponse.Types.Status.Ok, dave.Connect ("Dave").Status);
        }

        /// <summary>
        /// Stopping the last running server takes the prompt away, so that after a restart the
        /// next client is asked about; an unnamed client is called "A client".
        /// </summary>
        [Fact]
        public void StoppingTheServerClosesThePrompt ()
        {
            var port = Game.FreePort ();
            using var game = new Game (Game.SettingsWith (port, "auto_accept_connections = false", "main_window_visible = true"));
            using var client = new Client (port);
            Wire.Request (client, string.Empty);
            game.WaitFor ("A client is attempting to connect from " + Wire.Address (client));
            game.Command ("click Stop server");
            game.Command ("run 2");
            var drawn = game.Print ();
            Assert.DoesNotContain ("attempting", drawn);
            Assert.Contains ("OFFLINE", drawn);
            game.Command ("click Start server");
            game.Command ("run 2");
            using var next = new Client (port);
            Wire.Request (next, "Next");
            game.WaitFor ("'Next' is attempting");
        }
    }
}
