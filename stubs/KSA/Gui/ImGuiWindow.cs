// Stands in for the game's base class of its console windows (KSA.ImGuiWindow): each window is
// registered when constructed and drawn by the game's GUI pass while visible.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA
{
    public abstract class ImGuiWindow
    {
        static readonly List<ImGuiWindow> windows = new ();

        protected ImGuiWindow (string title, string id)
        {
            Title = title;
            Id = id;
            windows.Add (this);
        }

        public string Title { get; }
        public string Id { get; }
        public bool Visible { get; set; }

        /// <summary>
        /// Whether the window has been drawn, and its position and size when it last was.
        /// </summary>
        public bool Drawn { get; private set; }
        public float2 Position { get; private set; }
        public float2 Size { get; private set; }

        protected abstract void DrawWindow (IViewport viewport);

        protected virtual void DrawConsoleFooter ()
        {
        }

        /// <summary>
        /// Draw the window in the console style: title bar with a close button, content, then the
        /// footer under a rule. It opens at the size ImGui gives a new window.
        /// </summary>
        [MethodImpl (MethodImplOptions.NoInlining)]
        protected void OnDrawUiConsole (IViewport viewport)
        {
            if (!Visible)
                return;
            var open = true;
            if (ImGui.Begin (Title + "###" + Id, ref open, ImGuiWindowFlags.NoCollapse)) {
                DrawWindow (viewport);
                ConsoleWidgets.Rule ();
                DrawConsoleFooter ();
            }
            Position = ImGui.GetWindowPos ();
            Size = ImGui.GetWindowSize ();
            Drawn = true;
            ImGui.End ();
            if (!open)
                Visible = false;
        }

        /// <summary>
        /// The game's GUI pass over its windows, in the order they were made.
        /// </summary>
        public static void DrawAll (IViewport viewport)
        {
            foreach (var window in windows.ToArray ())
                window.OnDrawUiConsole (viewport);
        }
    }
}
