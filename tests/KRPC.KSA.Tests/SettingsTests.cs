using System.IO;
using System.Linq;
using System.Net.Http;
using KRPC.Schema.KRPC;
using Tomlet.Models;
using Xunit;

namespace KRPC.Tests
{
    public class SettingsTests
    {
        const string First = "11111111-2222-3333-4444-555555555555";
        const string Second = "11111111-2222-3333-4444-666666666666";

        /// <summary>
        /// A settings file with two servers and every setting changed: both servers start with
        /// their settings, and the file written back holds what was read.
        /// </summary>
        [Fact]
        public void SettingsFileStartsItsServersWithItsSettings ()
        {
            int tcpPort = Game.FreePort (), httpPort = Game.FreePort ();
            var file = @"
auto_start = true
auto_accept_connections = true
confirm_remove_client = false
pause_server_with_game = true
ignored_ksa_version = ""0.0.1""
adaptive_rate_control = false
target_frame_rate = 30
max_time_per_frame = 20000
max_call_wait = 1234
tick_hold_timeout = 7000
verbose_errors = true
debug_logging = false
main_window_visible = true
info_window_visible = false
main_window_rect = [10, 20, 500, 600]
info_window_rect = [30, 40, 0, 0]
expanded_servers = [""" + First + @""", """ + Second + @"""]

[[servers]]
id = """ + First + @"""
name = ""First""
protocol = ""Protobuf_TCP""
tcp_port = " + tcpPort + @"

[[servers]]
id = """ + Second + @"""
name = ""Second""
protocol = ""JSON_Over_HTTP""
http_port = " + httpPort + @"
http_allowed_origins = ""http://example.test""
";
            using var game = new Game (file);
            var drawn = game.Print ();
            Assert.Contains ("v First  ONLINE", drawn);
            Assert.Contains ("Port: " + tcpPort, drawn);
            Assert.Contains ("Second", drawn);
            Assert.Contains ("Port: " + httpPort, drawn);
            Assert.Contains ("Origins: http://example.test", drawn);

            using (var client = new Client (tcpPort)) {
                Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Settings test").Status);
                Wire.Call (client, "KSA", "get_UT");
            }
            using (var http = new HttpClient ()) {
                var response = http.Send (new HttpRequestMessage (HttpMethod.Get, "http://127.0.0.1:" + httpPort + "/openapi.json"));
                Assert.True (response.IsSuccessStatusCode, response.StatusCode.ToString ());
            }

            Assert.Equal (Normal (file), Normal (File.ReadAllText (game.SettingsPath)));
        }

        /// <summary>
        /// The lines of a settings file that carry values, without comments and blank lines.
        /// </summary>
        static string Normal (string toml)
        {
            return string.Join ("\n", toml.Split ('\n').Select (x => x.Trim ()).Where (x => x.Length > 0 && !x.StartsWith ("#")));
        }

        /// <summary>
        /// A file that is not TOML is kept as settings.toml.bak, and the defaults are used and
        /// written in its place.
        /// </summary>
        [Fact]
        public void UnparsableFileIsBackedUpAndReplacedByTheDefaults ()
        {
            const string broken = "auto_start = [true\n[[servers]\nname = \"Lost\"\n";
            Game.AssertNothingListens (50000);
            using var game = new Game (broken);
            Assert.Equal (broken, File.ReadAllText (game.SettingsPath + ".bak"));
            var server = (TomlTable)Assert.Single (game.Settings.GetArray ("servers").ArrayValues);
            Assert.Equal ("Default Server", server.GetString ("name"));
            Assert.Contains ("WARNING: Failed to parse the settings file", game.Log);
            using var client = new Client (50000);
            Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Defaults test").Status);
        }

        /// <summary>
        /// A broken file that cannot be copied to settings.toml.bak is the only copy of the
        /// settings: the defaults are used, and the file is not written over, even when a setting
        /// changes in the game.
        /// </summary>
        [Fact]
        public void BrokenFileThatCannotBeBackedUpIsKept ()
        {
            const string broken = "auto_start = [true\n";
            Game.AssertNothingListens (50000);
            // A folder where the backup would go cannot be written over.
            using var game = new Game (broken, documents => Directory.CreateDirectory (Path.Combine (documents, "kRPC", "settings.toml.bak")));
            Assert.Contains ("using the defaults and keeping the file, as it could not be copied", game.Log);
            game.Command ("menu kRPC");
            Assert.Contains ("Default Server  ONLINE", game.WaitFor ("== kRPC =="));
            Assert.Equal (broken, File.ReadAllText (game.SettingsPath));
        }

        /// <summary>
        /// What the file cannot hold is dropped or mended, with a warning where a reader would
        /// lose something: a server of an unknown protocol, a server setting that is no string,
        /// integer or boolean, a value of the wrong range and a window rect of two numbers; values
        /// past their limits are clamped, a missing name is made up, and unknown expanded servers
        /// are dropped. A server whose settings make no server is logged and left out, and the
        /// others still start.
        /// </summary>
        [Fact]
        public void InvalidEntriesAreDroppedOrMended ()
        {
            var port = Game.FreePort ();
            using var game = new Game (@"
target_frame_rate = 5000
max_time_per_frame = 5
max_call_wait = -1
main_window_rect = [10, 20]
expanded_servers = [""" + First + @""", ""not an id""]

[[servers]]
name = ""Pigeon""
protocol = ""Carrier_Pigeon""

[[servers]]
name = ""Nowhere""
protocol = ""Protobuf_TCP""
tcp_address = ""nowhere""

[[servers]]
protocol = ""Protobuf_TCP""
tcp_port = " + port + @"
tcp_ratio = 1.5
");
            game.ExpectedError = "Failed to create server 'Nowhere'";
            var settings = game.Settings;
            Assert.Equal (1000, settings.GetLong ("target_frame_rate"));
            Assert.Equal (100, settings.GetLong ("max_time_per_frame"));
            Assert.Equal (500, settings.GetLong ("max_call_wait"));
            Assert.Empty (settings.GetArray ("expanded_servers").ArrayValues);
            var servers = settings.GetArray ("servers").ArrayValues.Cast<TomlTable> ().ToList ();
            Assert.Equal (new [] { "Nowhere", "Server" }, servers.Select (x => x.GetString ("name")));
            Assert.Equal (port, servers [1].GetLong ("tcp_port"));
            Assert.False (servers [1].ContainsKey ("tcp_ratio"));
            var log = game.Log;
            Assert.Contains ("WARNING: Ignoring a server in the settings file that is not valid", log);
            Assert.Contains ("WARNING: The setting max_call_wait in the settings file is not valid", log);
            Assert.Contains ("WARNING: The setting main_window_rect in the settings file is not valid", log);
            Assert.Contains ("WARNING: The setting tcp_ratio of server", log);
            Assert.Contains ("ERROR: Failed to create server 'Nowhere'", log);
            using var client = new Client (port);
            Assert.Equal (ConnectionResponse.Types.Status.Ok, client.Connect ("Mended test").Status);
        }
    }
}
