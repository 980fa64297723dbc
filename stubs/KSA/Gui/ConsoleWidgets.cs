// Stands in for the game's console widgets (KSA.ConsoleWidgets), drawn with ImGui in the style of
// its console windows.
using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA
{
    public static class ConsoleWidgets
    {
        public static void Rule () => ImGui.Separator ();

        public static bool Button (ReadOnlySpan<char> label)
        {
            float2? size = null;
            return ImGui.Button (label.ToString (), ref size);
        }

        public static bool DangerButton (ReadOnlySpan<char> label) => Coloured (label, ConsoleStyle.Danger);
        public static bool PositiveButton (ReadOnlySpan<char> label) => Coloured (label, ConsoleStyle.Positive);

        static bool Coloured (ReadOnlySpan<char> label, float4 colour)
        {
            ImGui.PushStyleColor (ImGuiCol.Button, colour);
            var clicked = Button (label);
            ImGui.PopStyleColor ();
            return clicked;
        }

        public static float ButtonWidth (ReadOnlySpan<char> label) => ImGui.FrameSize (label.ToString ()).X;

        /// <summary>
        /// A label with its value.
        /// </summary>
        public static void Readout (ReadOnlySpan<char> label, ReadOnlySpan<char> value) => ImGui.Text (label.ToString () + ": " + value.ToString ());

        public static void ValueText (ReadOnlySpan<char> value) => ImGui.Text (value.ToString ());

        /// <summary>
        /// Start a row: its label, then its widget on the same line, which also takes input by the
        /// row's label.
        /// </summary>
        public static void BeginRow (ReadOnlySpan<char> label)
        {
            ImGui.Text (label.ToString ());
            ImGui.SameLine ();
            ImGui.RowLabel = label.ToString ();
        }

        public static bool Checkbox (ReadOnlySpan<char> id, ref bool value) => ImGui.Checkbox ("##" + id.ToString (), ref value);

        public static void EndRow ()
        {
            ImGui.RowLabel = null;
        }
    }
}
