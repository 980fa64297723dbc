/*
 * Shows a modal warning that the running KSA differs from the one kRPC was built for. The version
 * text and breakage list are fixed in the constructor, and OnDrawUi redraws them each frame while
 * the popup is active. Both buttons set Active to false, and the second also calls the ignore
 * callback.
 */
using System;
using System.Collections.Generic;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace KRPC.KSA.UI
{
    /// <summary>
    /// Warns that the running version of KSA is not the one kRPC was built for, listing RPCs that
    /// will break. Can be dismissed for the running version of KSA.
    /// </summary>
    sealed class CompatibilityPopup : Popup
    {
        const int MaxVisibleLines = 10;
        static readonly float2 size = new (0.4f, 0.1f);

        readonly string versions;
        readonly IList<string> breakages;
        readonly PopupButton<CompatibilityPopup>[] buttons;

        public CompatibilityPopup (Version modVersion, IList<string> breakages, Action ignore)
        {
            // ToString(3) keeps three version components, for example 1.2.3.
            versions = $"kRPC {modVersion.ToString (3)} was built for KSA {GameCompatibility.BuiltFor}. This is KSA {GameCompatibility.Running}.";
            this.breakages = breakages;
            buttons = new PopupButton<CompatibilityPopup>[] {
                CreateButton<CompatibilityPopup> ("OK", popup => popup.Active = false, PopupButtonKind.Accent),
                CreateButton<CompatibilityPopup> ("Don't show again for this version", popup => {
                    popup.Active = false;
                    ignore ();
                })
            };
        }

        protected override void OnDrawUi ()
        {
            // Nothing else is drawn when the modal is not begun.
            if (!BeginConsoleModal (WindowId.AsSpan (), "kRPC".AsSpan (), size, true))
                return;
            ConsoleStyle.BeginBody ();
            ConsoleStyle.PushWidgetStyle ();

            CenteredWrappedText ("kRPC version not supported by this version of KSA".AsSpan ());
            ImGui.Spacing ();
            ImGui.TextWrapped (versions);
            ImGui.TextWrapped ("kRPC APIs may break, fail silently or produce undefined behavior.");
            ImGui.Spacing ();

            if (breakages.Count == 0) {
                ImGui.Text ("Detected breakages: none");
            } else {
                ImGui.Text ("Detected breakages:");
                // With 25 breakages the box is 10 lines high and the rest scroll inside it.
                var lines = Math.Min (breakages.Count, MaxVisibleLines);
                // A zero width fills the available width; the extra line height is room below the
                // last spaced line.
                float2? childSize = new float2 (0, lines * ImGui.GetTextLineHeightWithSpacing () + ImGui.GetTextLineHeight ());
                ImGui.BeginChild ("breakages", ref childSize, ImGuiChildFlags.Borders);
                foreach (var breakage in breakages)
                    ImGui.Text (breakage);
                ImGui.EndChild ();
            }

            EndConsoleBody ();
            DrawConsoleButtonRow (this, buttons);
            EndConsoleModal ();
        }
    }
}
