// Stands in for the game's console look (KSA.ConsoleStyle): the colours of its console windows
// and the styles pushed for their bodies and widgets.
using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA
{
    public static class ConsoleStyle
    {
        public static readonly float4 TextPrimary = new (0.90f, 0.90f, 0.90f, 1f);
        public static readonly float4 TextMuted = new (0.55f, 0.55f, 0.55f, 1f);
        public static readonly float4 Positive = new (0.35f, 0.85f, 0.45f, 1f);
        public static readonly float4 Danger = new (0.90f, 0.30f, 0.30f, 1f);
        public static readonly float4 Accent = new (0.95f, 0.65f, 0.20f, 1f);

        /// <summary>
        /// Whether a console body is open, and how many widget styles it has pushed; the popup's
        /// EndConsoleBody closes both.
        /// </summary>
        internal static bool InBody;
        internal static int WidgetStyles;

        /// <summary>
        /// The name of a console colour, for the frame record; null for any other colour.
        /// </summary>
        internal static string NameOf (float4 colour)
        {
            if (colour.Equals (TextPrimary))
                return "TextPrimary";
            if (colour.Equals (TextMuted))
                return "TextMuted";
            if (colour.Equals (Positive))
                return "Positive";
            if (colour.Equals (Danger))
                return "Danger";
            return colour.Equals (Accent) ? "Accent" : null;
        }

        public static void BeginBody ()
        {
            InBody = true;
        }

        public static void PushWidgetStyle ()
        {
            WidgetStyles++;
        }

        /// <summary>
        /// The status text in a console window's footer, in the danger colour when <paramref name="alert"/> is set.
        /// </summary>
        public static void FooterStatus (ReadOnlySpan<char> status, bool alert)
        {
            if (alert)
                ImGui.TextColored (Danger, "footer: " + status.ToString ());
            else
                ImGui.Text ("footer: " + status.ToString ());
        }
    }
}
