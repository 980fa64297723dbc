using System;
using System.Reflection;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using HarmonyLib;
using KSA;

namespace KRPC.KSA.UI
{
    /// <summary>
    /// A window in the game's console style. The game's GUI pass draws it while it is shown, and
    /// it keeps track of where it is on screen.
    /// </summary>
    internal abstract class ConsoleWindow : ImGuiWindow
    {
        readonly float2 defaultSize;
        readonly Tuple<float, float, float, float> initialRect;
        bool placed;

        /// <summary>
        /// A window with the given title and ImGui id, opened at <paramref name="rect"/>, or at
        /// <paramref name="defaultSize"/> when the rect's width is 0.
        /// </summary>
        protected ConsoleWindow (string title, string id, float2 defaultSize, bool visible, Tuple<float, float, float, float> rect) :
            base (title, id)
        {
            this.defaultSize = defaultSize;
            initialRect = rect;
            Visible = visible;
        }

        public bool IsShown {
            get { return Visible; }
        }

        public void SetShown (bool shown)
        {
            Visible = shown;
        }

        /// <summary>
        /// The window's x, y, width and height where it was last drawn; until then, the rect it
        /// was made with.
        /// </summary>
        public Tuple<float, float, float, float> Rect {
            get { return Drawn ? Tuple.Create (Position.X, Position.Y, Size.X, Size.Y) : initialRect; }
        }

        /// <summary>
        /// Patch the game's console window drawing so that the kRPC windows open where they were
        /// left and at their own size.
        /// </summary>
        public static void Patch (Harmony harmony)
        {
            harmony.Patch (Addon.Required (typeof (ImGuiWindow), nameof (OnDrawUiConsole)),
                prefix: new HarmonyMethod (typeof (ConsoleWindow).GetMethod (nameof (Place), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// Before a kRPC window is first drawn, sets its position, and its size from the rect or
        /// else its default size.
        /// </summary>
        static void Place (ImGuiWindow __instance)
        {
            if (!(__instance is ConsoleWindow window) || window.placed || !window.Visible)
                return;
            window.placed = true;
            var rect = window.initialRect;
            ImGui.SetNextWindowPos (new float2 (rect.Item1, rect.Item2), ImGuiCond.Always);
            ImGui.SetNextWindowSize (rect.Item3 > 0f ? new float2 (rect.Item3, rect.Item4) : window.defaultSize, ImGuiCond.Always);
        }
    }
}
