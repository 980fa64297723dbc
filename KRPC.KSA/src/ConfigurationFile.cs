/*
 * Keeps the kRPC settings in a TOML file, reading them into the shared Configuration.Instance and
 * writing them back. Load clears the server lists and lets Read fetch and parse the file. It then
 * copies each key over the current value, so anything missing or invalid keeps the constructor's
 * or Configuration's default. After that it adds the default servers when none were loaded,
 * restores the expanded servers and calls Save. Save builds the TOML text by hand through the
 * AppendValue overloads, unless Read set keepFile, in which case the file on disk is left alone
 * until a later Load clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using KRPC.Utils;
using Brutal.Numerics;
using Tomlet;
using Tomlet.Exceptions;
using Tomlet.Models;

namespace KRPC.KSA
{
    /// <summary>
    /// The kRPC settings file, as toml: server and rate control settings.
    /// </summary>
    internal sealed class ConfigurationFile
    {
        /// <summary>
        /// Used for reading, for the .bak copy of a broken file and for writing.
        /// </summary>
        private readonly string path;

        // The file could not be read or parsed, so it is left untouched to spare the hand edits
        bool keepFile;

        /// <summary>
        /// Writes straight into the shared Configuration instance, and Load falls back to the
        /// current values, so the three values set here only win where the file leaves the key out.
        /// </summary>
        public ConfigurationFile(string path)
        {
            this.path = path;

            // Defaults for a fresh install
            Configuration.AutoStartServers = true;
            Configuration.AutoAcceptConnections = true;
            Configuration.MainWindowVisible = false;
        }

        /// <summary>
        /// Save creates the kRPC directory under the documents folder when it is missing.
        /// </summary>
        public static string DefaultPath
        {
            get { return Path.Combine(global::KSA.Constants.DocumentsFolderPath, "kRPC", "settings.toml"); }
        }

        /// <summary>
        /// Every ConfigurationFile reads and writes this one instance, so two of them share the
        /// same settings.
        /// </summary>
        public Configuration Configuration
        {
            get { return KRPC.Configuration.Instance; }
        }

        /// <summary>
        /// The last KSA version a compatibility warning was accepted for, so that it is only shown
        /// again for a new version of KSA.
        /// </summary>
        public string IgnoredGameVersion { get; set; }

        /// <summary>
        /// Loads the settings, falling back to the defaults for anything missing or invalid,
        /// and writes the file back so that the file always documents the current settings.
        /// </summary>
        public void Load()
        {
            var config = Configuration;
            // Load(document) only adds servers, so without clearing them a second Load would list
            // every server twice.
            config.Servers.Clear();
            config.ExpandedServers.Clear();

            // keepFile is reset on every Load, so a file that has become readable again is written
            // by the next Save.
            var document = Read(out keepFile);
            if (document != null)
                Load(document);

            // A user with an empty settings file loses their servers otherwise
            if (config.Servers.Count == 0)
                foreach (var server in KRPC.Configuration.DefaultServers())
                    config.Servers.Add(server);

            // Runs after the default servers are added, so expanded ids are checked against the
            // final server list, and ids of servers that are not present are dropped.
            if (document != null)
                LoadExpandedServers(document);

            // Also creates the file when it was missing, and replaces a file that failed to parse
            // once it has been copied to .bak.
            Save();
        }

        /// <summary>
        /// Returns null in three cases: no file (unreadable stays false), a read error (true), or a
        /// parse error, where unreadable is true only when the backup copy also failed.
        /// </summary>
        TomlDocument Read(out bool unreadable)
        {
            unreadable = false;

            // A missing file is not counted as unreadable, so Save writes a fresh one with the
            // defaults.
            if (!File.Exists(path))
            {
                Logger.WriteLine($"No settings file at {path}, creating one with the defaults");
                return null;
            }

            string toml;
            try
            {
                toml = File.ReadAllText (path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Logger.WriteLine($"Failed to read the settings file {path}, using the defaults and keeping the file: {e.Message}", Logger.Severity.Warning);
                unreadable = true;
                return null;
            }

            try
            {
                return new TomlParser ().Parse (toml);
            }
            catch (TomlException e)
            {
                try
                {
                    // Overwrites any earlier .bak; unreadable stays false, so Save then replaces
                    // the broken file with the defaults.
                    File.Copy(path, path + ".bak", true);
                    Logger.WriteLine($"Failed to parse the settings file {path}, copied it to {path}.bak and replacing it with the defaults: {e.Message}", Logger.Severity.Warning);
                }
                catch (Exception copyError) when (copyError is IOException || copyError is UnauthorizedAccessException)
                {
                    // The broken file is the only copy of the settings, keep it
                    Logger.WriteLine(
                        $"Failed to parse the settings file {path}, using the defaults and keeping the file, as it could not be copied: {copyError.Message}",
                        Logger.Severity.Warning);
                    unreadable = true;
                }
                return null;
            }
        }

        /// <summary>
        /// Each key passes the property's current value as its default, so a missing or invalid key
        /// leaves that setting unchanged.
        /// </summary>
        void Load(TomlDocument document)
        {
            var config = Configuration;
            config.AutoStartServers = GetBoolean(document, "auto_start", config.AutoStartServers);
            config.AutoAcceptConnections = GetBoolean(document, "auto_accept_connections", config.AutoAcceptConnections);
            config.ConfirmRemoveClient = GetBoolean(document, "confirm_remove_client", config.ConfirmRemoveClient);
            config.PauseServerWithGame = GetBoolean(document, "pause_server_with_game", config.PauseServerWithGame);
            // A missing key sets this to null, not to its previous value, and Save then leaves the
            // key out.
            IgnoredGameVersion = Get(document, "ignored_ksa_version", (string)null, x => ((TomlString)x).Value);
            config.AdaptiveRateControl = GetBoolean(document, "adaptive_rate_control", config.AdaptiveRateControl);
            // For example 0 becomes 1 and 5000 becomes 1000; a negative number fails GetUInt, and
            // the current value is then clamped instead.
            config.TargetFrameRate = Math.Clamp(GetUInt(document, "target_frame_rate", config.TargetFrameRate), 1u, 1000u);
            // For example 50 becomes 100.
            config.MaxTimePerFrame = Math.Clamp(GetUInt(document, "max_time_per_frame", config.MaxTimePerFrame), 100u, 1000000u);
            // Any 32 bit unsigned value is taken as it is, with no clamp.
            config.MaxCallWait = GetUInt(document, "max_call_wait", config.MaxCallWait);
            config.TickHoldTimeout = GetUInt(document, "tick_hold_timeout", config.TickHoldTimeout);
            config.VerboseErrors = GetBoolean(document, "verbose_errors", config.VerboseErrors);
            config.DebugLogging = GetBoolean(document, "debug_logging", config.DebugLogging);
            config.MainWindowVisible = GetBoolean(document, "main_window_visible", config.MainWindowVisible);
            config.InfoWindowVisible = GetBoolean(document, "info_window_visible", config.InfoWindowVisible);
            config.MainWindowPosition = GetRect(document, "main_window_rect", config.MainWindowPosition);
            config.InfoWindowPosition = GetRect(document, "info_window_rect", config.InfoWindowPosition);

            // The [[servers]] tables written by Save; a missing key gives no servers, and Load
            // then falls back to the default servers.
            var servers = Get<IEnumerable<TomlValue>>(document, "servers", Array.Empty<TomlValue>(), x => ((TomlArray)x).ArrayValues);
            foreach (var item in servers)
            {
                // An entry that is not a table, or whose protocol ParseServer rejects, is dropped
                // with a warning.
                var server = item is TomlTable table ? ParseServer(table) : null;
                if (server != null)
                    config.Servers.Add(server);
                else
                    Logger.WriteLine("Ignoring a server in the settings file that is not valid", Logger.Severity.Warning);
            }

            // Runs after every server from the file is added, so generated names avoid names from
            // the file; two unnamed servers get "Server" and then "Server 2".
            foreach (var server in config.Servers.Where(x => x.Name == null))
                server.Name = NewServerName(config);
        }

        void LoadExpandedServers(TomlDocument document)
        {
            var config = Configuration;
            // Entries that are not strings, not valid Guids or not the id of a loaded server are
            // dropped without a warning.
            var values = Get<IEnumerable<TomlValue>>(document, "expanded_servers", Array.Empty<TomlValue>(), x => ((TomlArray)x).ArrayValues);
            foreach (var value in values)
            {
                if (value is TomlString s && Guid.TryParse(s.Value, out var id) && config.Servers.Any(x => x.Id == id))
                    config.ExpandedServers.Add(id);
            }
        }

        /// <summary>
        /// A missing key returns the default with no warning. A value of the wrong type, out of
        /// range or too short logs a warning and returns the default; any other exception propagates.
        /// </summary>
        static T Get<T>(TomlTable table, string key, T defaultValue, Func<TomlValue,T> convert)
        {
            // Checked first so that a missing key does not log a warning.
            if (!table.ContainsKey(key))
                return defaultValue;

            try
            {
                return convert(table.GetValue(key));
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is InvalidOperationException)
            {
                Logger.WriteLine($"The setting {key} in the settings file is not valid, using the default", Logger.Severity.Warning);
                return defaultValue;
            }
        }

        static bool GetBoolean (TomlTable table, string key, bool defaultValue)
        {
            return Get (table, key, defaultValue, x => ((TomlBoolean)x).Value);
        }

        // TOML numbers are at most 64 bit, and kRPC stores the values as 32 bit, so a value outside
        // the 32 bit range falls back to the default.
        static uint GetUInt (TomlTable table, string key, uint defaultValue)
        {
            // For example -1 or 5000000000 overflows the checked cast and gives the default.
            return Get (table, key, defaultValue, x => checked((uint)((TomlLong)x).Value));
        }

        static Tuple<float,float,float,float> GetRect (TomlTable table, string key, Tuple<float,float,float,float> defaultValue)
        {
            return Get (table, key, defaultValue, x => {
                // Each element's StringValue is parsed, so integers and floats are both accepted,
                // as in [10, 20.5, 300, 200]; items after the fourth are ignored, and fewer than
                // four make First throw.
                var values = ((TomlArray)x).ArrayValues.Select (y => float.Parse (y.StringValue, CultureInfo.InvariantCulture));
                return Tuple.Create (values.First (), values.Skip (1).First (), values.Skip (2).First (), values.Skip (3).First ());
            });
        }

        /// <summary>
        /// Returns null when the protocol is missing or not a defined name. gRPC is matched first
        /// by its name. Enum.TryParse is case sensitive and also accepts numeric
        /// strings, and IsDefined rejects numbers with no enum member.
        /// </summary>
        static Configuration.Server ParseServer (TomlTable table)
        {
            // A protocol of the wrong type is treated as missing, so the whole server is rejected.
            var protocol = Get<string> (table, "protocol", null, x => ((TomlString)x).Value);
            Server.Protocol parsed;
            if (protocol == "gRPC")
                parsed = Server.Protocol.gRPC;
            else if (protocol == null || !Enum.TryParse (protocol, out parsed) || !Enum.IsDefined (parsed))
                return null;

            var server = new Configuration.Server {
                Protocol = parsed,
                Settings = new Dictionary<string,string> ()
            };
            // A missing id, or one the Guid constructor rejects, keeps the id the new Server
            // starts with.
            server.Id = Get (table, "id", server.Id, x => new Guid (((TomlString)x).Value));
            server.Name = Get (table, "name", null, x => ((TomlString)x).Value);
            // Walks every key, including the three already read, so those are skipped here and do
            // not become settings.
            foreach (var pair in table) {
                if (pair.Key == "id" || pair.Key == "name" || pair.Key == "protocol")
                    continue;

                // Strings, integers and booleans are kept as text; floats, arrays, tables and
                // dates are dropped with a warning.
                if (pair.Value is TomlString || pair.Value is TomlLong || pair.Value is TomlBoolean)
                    server.Settings[pair.Key] = pair.Value.StringValue;
                else
                    Logger.WriteLine ($"The setting {pair.Key} of server {server.Name ?? server.Id.ToString ()} in the settings file is not valid, leaving it out", Logger.Severity.Warning);
            }
            return server;
        }

        static string NewServerName (Configuration config)
        {
            // Counts up from 2 until a name is free, for example "Server", "Server 2", "Server 3".
            var name = "Server";
            for (var i = 2; config.Servers.Any (x => x.Name == name); i++)
                name = "Server " + i.ToString (CultureInfo.InvariantCulture);
            return name;
        }

        /// <summary>
        /// Writes the settings back, together with the servers.
        /// </summary>
        public void Save ()
        {
            // Applies to every call, including ones from outside Load, so a file Read could not
            // handle is never overwritten.
            if (keepFile)
                return;

            var config = Configuration;
            var toml = new StringBuilder ();
            toml.Append ("# kRPC for KSA server settings, also set from the kRPC window in game.\n\n");
            AppendValue (toml, "auto_start", config.AutoStartServers);
            AppendValue (toml, "auto_accept_connections", config.AutoAcceptConnections);
            AppendValue (toml, "confirm_remove_client", config.ConfirmRemoveClient);
            AppendValue (toml, "pause_server_with_game", config.PauseServerWithGame);
            // Left out when null, so Load reads it back as null.
            if (IgnoredGameVersion != null)
            {
                toml.Append ("# The KSA version with no warning that kRPC was built for another version\n");
                AppendValue (toml, "ignored_ksa_version", IgnoredGameVersion);
            }
            toml.Append ('\n');

            toml.Append ("# Rate control. Times are in microseconds, and the frame rate in frames per second\n");
            AppendValue (toml, "adaptive_rate_control", config.AdaptiveRateControl);
            // The uint properties use the long overload and are written as bare integers, which
            // GetUInt reads back.
            AppendValue (toml, "target_frame_rate", config.TargetFrameRate);
            AppendValue (toml, "max_time_per_frame", config.MaxTimePerFrame);
            AppendValue (toml, "max_call_wait", config.MaxCallWait);
            AppendValue (toml, "tick_hold_timeout", config.TickHoldTimeout);
            toml.Append ('\n');

            AppendValue (toml, "verbose_errors", config.VerboseErrors);
            AppendValue (toml, "debug_logging", config.DebugLogging);
            AppendValue (toml, "main_window_visible", config.MainWindowVisible);
            AppendValue (toml, "info_window_visible", config.InfoWindowVisible);
            toml.Append ("# Window (x, y, width, height) in pixels, with a zero width for the default\n");
            AppendValue (toml, "main_window_rect", config.MainWindowPosition);
            AppendValue (toml, "info_window_rect", config.InfoWindowPosition);

            toml.Append ("# The ids of the servers expanded in the server window\n");
            // Written as Guid strings, which LoadExpandedServers parses back.
            AppendValue (toml, "expanded_servers", config.ExpandedServers.Select (x => x.ToString ()));

            // The [[servers]] tables must come after every top level key, because in TOML any key
            // after a table header belongs to that table.
            foreach (var server in config.Servers) {
                toml.Append ("\n[[servers]]\n");
                AppendValue (toml, "id", server.Id.ToString ());
                AppendValue (toml, "name", server.Name);
                toml.Append ("# Protobuf_TCP, Protobuf_WebSockets, Protobuf_LocalSocket,\n");
                toml.Append ("# Protobuf_SerialIO, JSON_Over_HTTP or gRPC\n");
                // Uses the same "gRPC" literal that ParseServer checks before Enum.TryParse.
                AppendValue (toml, "protocol", server.Protocol == Server.Protocol.gRPC ? "gRPC" : server.Protocol.ToString ());
                foreach (var setting in server.Settings)
                    // Written native, so that numbers are not read back as strings
                    if (long.TryParse (setting.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                        AppendValue (toml, setting.Key, number);
                    else
                        AppendValue (toml, setting.Key, setting.Value);
            }

            try {
                // Creates the directory on a first run; write errors are only logged, and the
                // settings stay in memory.
                Directory.CreateDirectory (Path.GetDirectoryName (path));
                File.WriteAllText (path, toml.ToString ());
            } catch (IOException e) {
                Logger.WriteLine ($"Failed to save settings to {path}: {e.Message}", Logger.Severity.Warning);
            } catch (UnauthorizedAccessException e) {
                Logger.WriteLine ($"Failed to save settings to {path}: {e.Message}", Logger.Severity.Warning);
            }
        }

        static void AppendValue (StringBuilder toml, string key, bool value)
        {
            toml.Append (key).Append (" = ").Append (value ? "true" : "false").Append ('\n');
        }

        static void AppendValue (StringBuilder toml, string key, Tuple<float,float,float,float> value)
        {
            // Written as whole pixels
            var values = new float[] { value.Item1, value.Item2, value.Item3, value.Item4 };
            // The cast to long truncates toward zero, for example 12.7 to 12 and -3.5 to -3;
            // GetRect reads the integers back as floats.
            toml.Append (key).Append (" = [").Append (string.Join (", ", values.Select (x => ((long)x).ToString (CultureInfo.InvariantCulture)))).Append ("]\n");
        }

        static void AppendValue (StringBuilder toml, string key, long value)
        {
            toml.Append (key).Append (" = ").Append (value.ToString (CultureInfo.InvariantCulture)).Append ('\n');
        }

        static void AppendValue (StringBuilder toml, string key, IEnumerable<string> values)
        {
            toml.Append (key).Append (" = [");
            // Puts a comma before every item but the first; an empty sequence gives "key = []".
            var first = true;
            foreach (var v in values) {
                if (!first)
                    toml.Append (", ");
                AppendString (toml, v);
                first = false;
            }
            toml.Append ("]\n");
        }

        static void AppendValue (StringBuilder toml, string key, string value)
        {
            toml.Append (key).Append (" = ");
            AppendString (toml, value);
            toml.Append ('\n');
        }

        static void AppendString (StringBuilder toml, string value)
        {
            toml.Append ('"');
            foreach (var c in value)
            {
                if (c == '"' || c == '\\')
                    toml.Append ('\\').Append (c);
                else if (c < ' ')
                    toml.Append ("\\u").Append (((int)c).ToString ("X4", CultureInfo.InvariantCulture));
                else
                    toml.Append (c);
            }
            toml.Append ('"');
        }
    }
}
