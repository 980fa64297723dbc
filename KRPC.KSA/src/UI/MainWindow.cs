/*
 * Draws the kRPC console window. It shows a global start/stop button, one collapsible section per
 * server and a button to add a server, followed by any error messages and a collapsible panel of
 * advanced settings. Each server section shows its status, details and clients, with Start,
 * Edit/Save, Cancel and Remove buttons. Server changes are written to the stored configuration,
 * saved and mirrored in the core, which holds the runtime server objects. Servers being edited
 * have an editor in a map keyed by server id. Client activity events from the core feed a
 * timestamp map that colours recently active clients. Numeric settings are kept as text, so partly
 * typed or invalid input can be shown without being applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KRPC.Server;
using KSA;

namespace KRPC.KSA.UI
{
    /// <summary>
    /// Main window of the kRPC add-on. Allows you to add, remove, configure servers
    /// and start them.
    /// </summary>
    internal sealed class MainWindow : ConsoleWindow
    {
        /// <summary>
        /// Display names returned by ProtocolName, one for each protocol it recognises.
        /// </summary>
        internal const string ProtobufOverTcpText = "Protobuf over TCP";
        internal const string ProtobufOverWebSocketsText = "Protobuf over WebSockets";
        internal const string ProtobufOverSerialIOText = "Protobuf over SerialIO";
        internal const string ProtobufOverLocalSocketText = "Protobuf over local socket";
        internal const string JsonOverHttpText = "JSON over HTTP";
        internal const string GrpcText = "gRPC";

        private const string UnknownClientNameText = "<unknown>";
        private const string MicrosecondsUnitText = "us";
        private const string FramesPerSecondUnitText = "fps";

        /// <summary>
        /// Milliseconds since a client's last activity for it to show as active.
        /// </summary>
        private const long ActivityInterval = 100;

        /// <summary>
        /// Items for the preset combo: each preset's name in order, then "Custom" as the last
        /// entry, which DrawPreset selects when the configuration matches no preset.
        /// </summary>
        private static readonly string[] PresetNames =
            Configuration.Presets.Select(x => x.Name).Concat(new[] { "Custom" }).ToArray();

        private readonly Core core;
        private readonly ConfigurationFile config;
        private readonly Addon addon;

        /// <summary>
        /// Error messages to display.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Editor for each server being edited.
        /// </summary>
        private readonly Dictionary<Guid, EditServer> editServers = new Dictionary<Guid, EditServer>();

        /// <summary>
        /// Text buffers for the numeric settings, holding what the user typed even when it is not
        /// yet a valid number; ShowRateSettings refreshes the first three from the configuration,
        /// while tickHoldTimeout is only seeded in the constructor.
        /// </summary>
        private string targetFrameRate;
        private string maxTimePerFrame;
        private string maxCallWait;
        private string tickHoldTimeout;
        /// <summary>
        /// Last activity time per client in Environment.TickCount64 milliseconds, written by
        /// OnActivity and dropped by OnDisconnected.
        /// </summary>
        private readonly Dictionary<IClient, long> lastClientActivity = new Dictionary<IClient, long>();

        /// <summary>
        /// Default size is 400 by 520; initial visibility and position come from the stored
        /// configuration.
        /// </summary>
        public MainWindow (Addon addon, Core core, ConfigurationFile config) :
            base ("kRPC", "KRPC-SRV", new float2 (x: 400f, y: 520f),
                config.Configuration.MainWindowVisible, config.Configuration.MainWindowPosition)
        {
            this.addon = addon;
            this.core = core;
            this.config = config;
            // Seeds the text boxes from the configuration before the first frame, so they never
            // start empty.
            ShowRateSettings ();
            tickHoldTimeout = config.Configuration.TickHoldTimeout.ToString (CultureInfo.InvariantCulture);
            core.OnClientActivity += OnActivity;
            core.OnClientDisconnected += OnDisconnected;
        }

        protected override void DrawWindow (IViewport viewport)
        {
            DrawStartServer ();

            ConsoleWidgets.Rule ();

            // A copy is iterated because Save and Remove inside DrawServer replace or remove
            // entries of core.Servers during this loop.
            foreach (var server in core.Servers.ToList ()) {
                DrawServer (server);
                ConsoleWidgets.Rule ();
            }

            if (ConsoleWidgets.Button ("Add server".AsSpan ())) {
                // A new server defaults to Protobuf over TCP and starts expanded; it is saved to
                // the configuration before its runtime object is created and added to the core.
                var server = config.Configuration.NewServer (Protocol.Protobuf_TCP);
                config.Configuration.Servers.Add (server);
                config.Configuration.ExpandedServers.Add (server.Id);
                config.Save ();
                core.Add (addon.CreateServer (server));
            }

            // Errors are only cleared by the start, stop, edit and cancel actions, so messages
            // stay visible across frames until one of those runs.
            if (Errors.Count > 0) {
                ConsoleWidgets.Rule ();
                foreach (var error in Errors)
                    ImGui.TextColored (ConsoleStyle.Danger, error);
            }

            ConsoleWidgets.Rule ();
            DrawSettings ();
        }

        protected override void DrawConsoleFooter()
        {
            // Example: one running server with two clients gives "ONLINE  2 CLIENTS", and a single
            // client gives "1 CLIENT".
            int clients = core.Clients.Count ();
            string status = (core.AnyRunning ? "ONLINE" : "OFFLINE") + "  " +
                clients.ToString (CultureInfo.InvariantCulture) + (clients == 1 ? " CLIENT" : " CLIENTS");
            ConsoleStyle.FooterStatus (status.AsSpan (), false);
        }

        private void DrawStartServer ()
        {
            // When any server runs, the button stops every running server; otherwise it starts
            // every stopped one, and the label gets an "s" when there is more than one server.
            bool anyStarted = core.AnyRunning;
            string action = (anyStarted ? "Stop server" : "Start server")
                + (core.Servers.Count > 1 ? "s" : string.Empty);
            // The global button is disabled while any server has an open editor.
            ImGui.BeginDisabled (editServers.Count > 0);
            if (anyStarted ? ConsoleWidgets.DangerButton (action.AsSpan ()) : ConsoleWidgets.PositiveButton (action.AsSpan ())) {
                Errors.Clear ();
                foreach (var server in core.Servers) {
                    // Selects only servers still in the state being left, e.g. with three servers
                    // and one running, only that one is stopped.
                    if (server.Running == anyStarted) {
                        if (anyStarted)
                            addon.StopServer (server);
                        else
                            addon.StartServer (server);
                    }
                }
            }

            ImGui.EndDisabled ();
        }

        private void DrawServer (Server.Server server)
        {
            bool started = server.Running;
            // editor stays null unless this server is being edited.
            editServers.TryGetValue (server.Id, out var editor);

            // Scopes the ImGui IDs so the identically labelled buttons of different servers stay
            // distinct; popped at the end of this method.
            ImGui.PushID (server.Id.ToString ());

            var expanded = config.Configuration.ExpandedServers;
            bool shown = expanded.Contains (server.Id);
            // Header state is driven from the saved ExpandedServers each frame, and a user toggle
            // shows up as open differing from shown, which is recorded and saved so expansion
            // persists.
            ImGui.SetNextItemOpen (shown);
            // Text after "###" forms the ID, so renaming a server does not change the header's
            // identity.
            bool open = ImGui.CollapsingHeader (server.Name + "###header");
            if (open != shown) {
                if (open)
                    expanded.Add (server.Id);
                else
                    expanded.Remove (server.Id);
                config.Save ();
            }

            // The width of "OFFLINE" reserves the status column at the right edge, used for both
            // status words.
            const string statusText = "OFFLINE";
            float statusWidth = ImGui.CalcTextSize (statusText).X;
            int clients = server.Clients.Count ();

            if (clients > 0) {
                var detail = string.Concat (
                    clients.ToString (CultureInfo.InvariantCulture),
                    clients == 1 ? " client" : " clients");
                // Places the client count just left of the status column, with a two-space gap.
                float detailRight = ImGui.GetContentRegionAvail ().X - statusWidth - ImGui.CalcTextSize (detail + "  ").X;
                ImGui.SameLine (detailRight);
                ImGui.TextColored (ConsoleStyle.TextMuted, detail);
            }

            ImGui.SameLine (ImGui.GetContentRegionAvail ().X - statusWidth);
            if (started)
                ImGui.TextColored (ConsoleStyle.Positive, "ONLINE");
            else
                ImGui.TextColored (ConsoleStyle.TextMuted, statusText);

            // An open editor replaces the read-only details and is drawn even when the header is
            // collapsed.
            if (editor is { }) {
                editor.Draw ();
            } else if (open) {
                ConsoleWidgets.Readout ("Protocol".AsSpan (), ProtocolName (server.Protocol).AsSpan ());
                DrawServerInfoLines (server.Address);
                // Origins apply only to the WebSockets and JSON over HTTP protocols.
                if (server.Protocol == Protocol.Protobuf_WebSockets || server.Protocol == Protocol.JSON_Over_HTTP) {
                    ConsoleWidgets.Readout ("Origins".AsSpan (), AllowedOriginsText (server).AsSpan ());
                }

                DrawServerInfoLines (server.Info);
                DrawClients (server);
            }

            // Start/Stop is disabled while the server is being edited, and Edit/Save while it is
            // running.
            ImGui.BeginDisabled (editor is { });
            if (ConsoleWidgets.Button ((started ? "Stop" : "Start").AsSpan ())) {
                Errors.Clear ();
                if (started)
                    addon.StopServer (server);
                else
                    addon.StartServer (server);
            }

            ImGui.EndDisabled ();
            ImGui.SameLine ();

            ImGui.BeginDisabled (started);
            if (ConsoleWidgets.Button ((editor is { } ? "Save" : "Edit").AsSpan ())) {
                if (editor is { }) {
                    // A null result from Save leaves the editor open with the current input.
                    var edited = editor.Save (Errors);
                    if (edited is { }) {
                        try {
                            // The runtime server is replaced first; if creating or replacing it
                            // throws, the editor stays open, the stored configuration is unchanged
                            // and the message is shown.
                            core.Replace (addon.CreateServer (edited));
                            editServers.Remove (server.Id);
                            config.Configuration.ReplaceServer (edited);
                            config.Save ();
                        } catch (Exception e) {
                            Errors.Add (e.Message);
                        }
                    }
                } else {
                    Errors.Clear ();
                    // The editor works on the stored configuration of this server; the section is
                    // expanded, and saved only when Add reports that the id was not already there.
                    editServers [server.Id] = new EditServer (config.Configuration.GetServer (server.Id));
                    if (expanded.Add (server.Id))
                        config.Save ();
                }
            }

            ImGui.EndDisabled ();

            if (editor is { }) {
                ImGui.SameLine ();
                if (ConsoleWidgets.Button ("Cancel".AsSpan ())) {
                    Errors.Clear ();
                    // Cancel discards the editor without touching the configuration.
                    editServers.Remove (server.Id);
                }
            }

            ImGui.SameLine ();
            // Remove is disabled while editing or running; the entry leaves the configuration and
            // is saved before the server leaves the core.
            ImGui.BeginDisabled (editor is { } || started);
            if (ConsoleWidgets.DangerButton ("Remove".AsSpan ())) {
                config.Configuration.RemoveServer (server.Id);
                config.Save ();
                core.Remove (server.Id);
            }

            ImGui.EndDisabled ();
            ImGui.PopID ();
        }

        /// <summary>
        /// Maps each protocol to its display name; any value not listed falls back to the SerialIO
        /// name.
        /// </summary>
        internal static string ProtocolName (Protocol protocol)
        {
            switch (protocol) {
            case Protocol.Protobuf_TCP:
                return ProtobufOverTcpText;
            case Protocol.Protobuf_WebSockets:
                return ProtobufOverWebSocketsText;
            case Protocol.Protobuf_SerialIO:
                return ProtobufOverSerialIOText;
            case Protocol.Protobuf_LocalSocket:
                return ProtobufOverLocalSocketText;
            case Protocol.JSON_Over_HTTP:
                return JsonOverHttpText;
            case Protocol.gRPC:
                return GrpcText;
            default:
                return ProtobufOverSerialIOText;
            }
        }

        /// <summary>
        /// Reads the protocol-prefixed "allowed_origins" setting of the stored server, falling back
        /// to the protocol's default; an invalid value is treated as null, and when no origin is
        /// allowed the text depends on the protocol.
        /// </summary>
        private string AllowedOriginsText (Server.Server server)
        {
            var key = Configuration.Server.SettingsPrefix (server.Protocol) + "allowed_origins";
            if (!config.Configuration.GetServer (server.Id).Settings.TryGetValue (key, out var origins)) {
                origins = Configuration.Server.DefaultAllowedOrigins (server.Protocol);
            }

            var allowed = new AllowedOrigins (AllowedOrigins.IsValid (origins) ? origins : null);
            if (!allowed.None)
                return allowed.ToString ();

            return server.Protocol == Protocol.JSON_Over_HTTP
                ? "Same origin only"
                : "No web pages";
        }

        /// <summary>
        /// Shows each non-blank line as a readout, preferring " = " over ": " and splitting at the
        /// first match only, e.g. "Port = 50000" becomes label "Port" and value "50000", "Host:
        /// a:b" becomes "Host" and "a:b", and a line with neither is shown as plain text.
        /// </summary>
        private static void DrawServerInfoLines (string text)
        {
            foreach (var line in text.Split ('\n')) {
                var trimmed = line.Trim ();
                if (trimmed.Length == 0)
                    continue;
                var separator = trimmed.IndexOf (" = ", StringComparison.Ordinal);
                int skip = 3;
                if (separator < 0) {
                    separator = trimmed.IndexOf (": ", StringComparison.Ordinal);
                    skip = 2;
                }

                if (separator >= 0)
                    ConsoleWidgets.Readout (trimmed.Substring (0, separator).AsSpan (),
                        trimmed.Substring (separator + skip).AsSpan ());
                else
                    ConsoleWidgets.ValueText (trimmed.AsSpan ());
            }
        }

        private void DrawClients (Server.Server server)
        {
            // Names are gathered first; a client that throws ClientDisconnectedException while its
            // name or address is read is skipped, and an empty name shows as "<unknown>".
            var clients = new List<KeyValuePair<IClient, string>> ();
            foreach (var client in server.Clients) {
                try {
                    var name = client.Name;
                    clients.Add (new KeyValuePair<IClient, string> (client,
                        (name.Length == 0 ? UnknownClientNameText : name) + " @ " + client.Address));
                } catch (ClientDisconnectedException) {
                    // The client disconnected.
                }
            }

            // With no listed clients, the message depends on whether the server is running.
            if (clients.Count == 0) {
                ImGui.TextDisabled (server.Running ? "No clients connected" : "Server not running");
            } else {
                foreach (var clientInfo in clients) {
                    var client = clientInfo.Key;
                    // Scopes the Disconnect button's ID to this client.
                    ImGui.PushID (client.Guid.ToString ());
                    ImGui.AlignTextToFramePadding ();
                    if (IsClientActive (client))
                        ImGui.TextColored (ConsoleStyle.Positive, clientInfo.Value);
                    else
                        ImGui.TextColored (ConsoleStyle.TextPrimary, clientInfo.Value);
                    // Available width minus the button width plus the current x gives the button's
                    // left edge, right-aligning it.
                    ImGui.SameLine (ImGui.GetContentRegionAvail ().X
                        - ConsoleWidgets.ButtonWidth ("Disconnect".AsSpan ())
                        + ImGui.GetCursorPosX ());
                    if (ConsoleWidgets.DangerButton ("Disconnect".AsSpan ())) {
                        // Depending on the setting, the addon asks for confirmation or the client
                        // is closed at once.
                        if (config.Configuration.ConfirmRemoveClient)
                            addon.ConfirmDisconnect (client);
                        else
                            client.Close ();
                    }

                    ImGui.PopID ();
                }
            }
        }

        /// <summary>
        /// Handle a client being active on one of the servers.
        /// </summary>
        private void OnActivity (object sender, ClientActivityEventArgs e)
        {
            // Overwrites the previous time, so only the most recent activity counts.
            lastClientActivity [e.Client] = Environment.TickCount64;
        }

        /// <summary>
        /// Handle a client disconnecting from one of the servers.
        /// </summary>
        private void OnDisconnected (object sender, ClientDisconnectedEventArgs e)
        {
            lastClientActivity.Remove (e.Client);
        }

        /// <summary>
        /// Check whether a client has had activity recently.
        /// </summary>
        private bool IsClientActive (IClient client)
        {
            // Active when the last activity is under 100 ms old, e.g. activity at 5000 is active
            // at 5080 but not at 5100; a client with no recorded activity is never active.
            return lastClientActivity.TryGetValue (client, out var lastActivity)
                && Environment.TickCount64 - lastActivity < ActivityInterval;
        }

        /// <summary>
        /// Draw settings that can be changed.
        /// </summary>
        private void DrawSettings ()
        {
            // When the header is collapsed nothing below is drawn or saved.
            if (!ImGui.CollapsingHeader ("Advanced settings"))
                return;
            var configuration = config.Configuration;
            // The non-short-circuiting |= draws every row even after one has changed, and the
            // configuration is saved once per frame with any change.
            bool changed = false;

            changed |= DrawCheckboxRow ("Auto-start server", "auto_start",
                configuration.AutoStartServers, v => configuration.AutoStartServers = v);
            changed |= DrawCheckboxRow ("Auto-accept new clients", "auto_accept",
                configuration.AutoAcceptConnections, v => configuration.AutoAcceptConnections = v);
            changed |= DrawCheckboxRow ("Confirm disconnecting a client", "confirm_remove",
                configuration.ConfirmRemoveClient, v => configuration.ConfirmRemoveClient = v);
            changed |= DrawCheckboxRow ("Pause the server with the game", "pause",
                configuration.PauseServerWithGame, v => configuration.PauseServerWithGame = v);
            changed |= DrawCheckboxRow ("Debug logging", "debug_logging",
                configuration.DebugLogging, v => configuration.DebugLogging = v);
            // The tick hold timeout accepts 0 up to uint.MaxValue, so its error message gives no
            // range.
            changed |= DrawNumberRow ("Tick hold timeout", MicrosecondsUnitText, "tick_hold",
                ref tickHoldTimeout, 0, uint.MaxValue, v => configuration.TickHoldTimeout = v);
            // A preset overwrites the rate settings and refreshes their text boxes before they are
            // drawn below in the same frame.
            changed |= DrawPreset ();
            changed |= DrawCheckboxRow ("Adaptive rate control", "adaptive",
                configuration.AdaptiveRateControl, v => configuration.AdaptiveRateControl = v);
            // The target frame rate can only be edited while adaptive rate control is on.
            ImGui.BeginDisabled (!configuration.AdaptiveRateControl);
            changed |= DrawNumberRow ("Target frame rate", FramesPerSecondUnitText, "target_frame_rate",
                ref targetFrameRate, 1, 1000, v => configuration.TargetFrameRate = v);
            ImGui.EndDisabled ();
            changed |= DrawNumberRow ("Max. time per frame", MicrosecondsUnitText, "max_time_per_frame",
                ref maxTimePerFrame, 100, 1000000, v => configuration.MaxTimePerFrame = v);
            changed |= DrawNumberRow ("Max. call wait", MicrosecondsUnitText, "max_call_wait",
                ref maxCallWait, 0, uint.MaxValue, v => configuration.MaxCallWait = v);
            if (changed)
                config.Save ();

            // Not part of changed: Addon.OnBeforeGui saves the visibility change on the next GUI pass.
            DrawCheckboxRow ("Show info", "show_info", addon.InfoWindow.IsShown, addon.InfoWindow.SetShown);
        }

        /// <summary>
        /// Draw a checkbox row. Invokes <paramref name="set"/> with the new value when changed,
        /// and returns true when changed.
        /// </summary>
        private static bool DrawCheckboxRow (string label, string id, bool value, Action<bool> set)
        {
            // The checkbox edits a local copy, passed back through set only when it changed.
            ConsoleWidgets.BeginRow (label.AsSpan ());
            var changed = ConsoleWidgets.Checkbox (id.AsSpan (), ref value);
            ConsoleWidgets.EndRow ();
            if (changed)
                set (value);
            return changed;
        }

        /// <summary>
        /// Draw controls to set the preset, and set it appropriately if it is changed.
        /// </summary>
        private bool DrawPreset ()
        {
            var configuration = config.Configuration;
            var preset = configuration.CurrentPreset;

            // IndexOf locates the current preset; no current preset selects the final "Custom"
            // entry.
            int chosen = preset is { } ? Configuration.Presets.IndexOf (preset) : PresetNames.Length - 1;
            // Choosing "Custom", whose index equals Presets.Count, changes nothing; only real
            // presets are applied.
            if (!DrawComboRow ("Preset", "preset", PresetNames, ref chosen) || chosen >= Configuration.Presets.Count)
                return false;

            Configuration.Presets [chosen].Apply (configuration);
            // Refreshes the text boxes so they show the preset's values instead of stale input.
            ShowRateSettings ();
            return true;
        }

        private void ShowRateSettings ()
        {
            var configuration = config.Configuration;
            targetFrameRate = configuration.TargetFrameRate.ToString (CultureInfo.InvariantCulture);
            maxTimePerFrame = configuration.MaxTimePerFrame.ToString (CultureInfo.InvariantCulture);
            maxCallWait = configuration.MaxCallWait.ToString (CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Draw a text box row for a whole number. Invokes <paramref name="set"/> with the new
        /// value when changed, and returns true when changed.
        /// </summary>
        private static bool DrawNumberRow (
            string label, string unit, string id, ref string text, uint min, uint max, Action<uint> set)
        {
            // Invalid text is shown in the danger colour, and only decimal characters can be
            // typed.
            bool changed = DrawTextRow (label + " (" + unit + ")", id, ref text, !Valid (text, min, max), charsDecimal: true);

            // Validation runs on the possibly new text; while it is invalid the message is shown,
            // false is returned and the configuration keeps its last valid value, e.g. "50" for
            // max time per frame gives "Max. time per frame must be a whole number from 100 to
            // 1000000".
            if (!Valid (text, min, max)) {
                string range = max == uint.MaxValue
                    ? string.Empty
                    : string.Format (CultureInfo.InvariantCulture, " from {0} to {1}", min, max);
                ImGui.TextColored (ConsoleStyle.Danger,
                    $"{label} must be a whole number{range}");
                return false;
            }

            if (changed)
                set (uint.Parse (text, NumberStyles.None, CultureInfo.InvariantCulture));
            return changed;
        }

        /// <summary>
        /// Draw a row with a list to choose from. Returns true when the choice changed.
        /// </summary>
        internal static bool DrawComboRow (string label, string id, string[] items, ref int selected)
        {
            ConsoleWidgets.BeginRow (label.AsSpan ());
            bool changed = false;
            // The preview shows the selected item, or an empty string when the index is out of
            // range, such as -1.
            if (ImGui.BeginCombo ("##" + id, selected >= 0 && selected < items.Length ? items [selected] : string.Empty)) {
                for (int i = 0; i < items.Length; i++) {
                    // Clicking the item already selected does not count as a change.
                    if (ImGui.Selectable (items [i], i == selected) && i != selected) {
                        selected = i;
                        changed = true;
                    }
                }
                ImGui.EndCombo ();
            }
            ConsoleWidgets.EndRow ();
            return changed;
        }

        /// <summary>
        /// Draw a row with a text box, its text in the danger colour when <paramref name="invalid"/>,
        /// taking only decimal characters when <paramref name="charsDecimal"/>. Returns true when
        /// the text changed.
        /// </summary>
        internal static bool DrawTextRow (string label, string id, ref string text, bool invalid, bool charsDecimal)
        {
            ConsoleWidgets.BeginRow (label.AsSpan ());
            if (invalid)
                ImGui.PushStyleColor (ImGuiCol.Text, ConsoleStyle.Danger);
            // The text is copied into a 256-size input buffer, which is read back into text only
            // when it changed.
            var input = new ImInputString (256, text);
            bool changed = ImGui.InputText ("##" + id, input,
                charsDecimal ? ImGuiInputTextFlags.CharsDecimal : ImGuiInputTextFlags.None, null, nint.Zero);
            if (invalid)
                ImGui.PopStyleColor ();
            ConsoleWidgets.EndRow ();
            if (changed)
                text = input.ToString ();
            return changed;
        }

        private static bool Valid (string text, uint min, uint max)
        {
            // NumberStyles.None admits digits only, so an empty string, a sign, whitespace or a
            // value above uint.MaxValue all fail before the range check.
            return uint.TryParse (text, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                && value >= min && value <= max;
        }
    }
}
