/*
 * Draws a console-style window of the core's server statistics: two totals, then a block per
 * server with its name, status, clients and bytes read and written. Numbers use the invariant
 * culture, so they read the same in any locale.
 */
using System;
using System.Globalization;
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace KRPC.KSA.UI
{
    /// <summary>
    /// Window showing the servers' statistics: whether each is running, its clients and the bytes
    /// it has read and written.
    /// </summary>
    internal sealed class InfoWindow : ConsoleWindow
    {
        private readonly Core core;

        /// <summary>
        /// The 300 by 260 default size applies only when the given rect's width is not above 0.
        /// </summary>
        public InfoWindow (Core core, bool visible, Tuple<float, float, float, float> rect) :
            base ("kRPC info", "KRPC-INFO", new float2 (x: 300f, y: 260f), visible, rect)
        {
            this.core = core;
        }

        protected override void DrawWindow (IViewport viewport)
        {
            // Counted again on every draw, so two of three servers running shows "2 of 3".
            ConsoleWidgets.Readout ("Servers running".AsSpan (),
                string.Format (CultureInfo.InvariantCulture, "{0} of {1}", core.Servers.Count (x => x.Running), core.Servers.Count).AsSpan ());
            ConsoleWidgets.Readout ("Clients".AsSpan (), core.Clients.Count ().ToString (CultureInfo.InvariantCulture).AsSpan ());
            // A rule starts each server's block; with no servers only the two totals appear.
            foreach (var server in core.Servers) {
                ConsoleWidgets.Rule ();
                ImGui.Text (server.Name);
                ConsoleWidgets.Readout ("Status".AsSpan (), (server.Running ? "ONLINE" : "OFFLINE").AsSpan ());
                ConsoleWidgets.Readout ("Clients".AsSpan (), server.Clients.Count ().ToString (CultureInfo.InvariantCulture).AsSpan ());
                ConsoleWidgets.Readout ("Bytes read".AsSpan (), server.BytesRead.ToString (CultureInfo.InvariantCulture).AsSpan ());
                ConsoleWidgets.Readout ("Bytes written".AsSpan (), server.BytesWritten.ToString (CultureInfo.InvariantCulture).AsSpan ());
            }
        }
    }
}
