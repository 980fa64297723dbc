using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A movable, resizable window containing widgets.
    /// </summary>
    [KRPCClass (Service = "KSA")]
    public sealed class Window : Container
    {
        string title;
        float2 position;
        float2 size;
        bool setPosition;
        bool setSize;
        bool fixedSize;

        internal Window (string title, float2 position, bool visible) : base (visible)
        {
            Title = title;
            this.position = position;
            // The position is applied on the first frame. The size is not applied, so the window
            // auto-resizes until Size is assigned.
            setPosition = true;
        }

        /// <summary>
        /// The window's title, shown in its title bar.
        /// </summary>
        [KRPCProperty]
        public string Title {
            get { return title; }
            set { title = value ?? throw new ArgumentNullException (nameof (value)); }
        }

        /// <summary>
        /// The window's position, as the x and y coordinates of its top-left corner,
        /// in pixels from the top-left of the screen.
        /// </summary>
        [KRPCProperty]
        public Tuple<float, float> Position {
            get { return Tuple.Create (position.X, position.Y); }
            set {
                position = new float2 (value.Item1, value.Item2);
                setPosition = true;
            }
        }

        /// <summary>
        /// The window's size, as its width and height, in pixels.
        /// </summary>
        [KRPCProperty]
        public Tuple<float, float> Size {
            // Reads (0, 0) until the window has been drawn once.
            get { return Tuple.Create (size.X, size.Y); }
            set {
                // The negated form also rejects NaN.
                if (!(value.Item1 > 0f) || !(value.Item2 > 0f))
                    throw new ArgumentOutOfRangeException (nameof (Size));
                size = new float2 (value.Item1, value.Item2);
                setSize = true;
                // Once set, the window stays fixed-size and never returns to auto-resizing.
                fixedSize = true;
            }
        }

        internal override void Draw ()
        {
            if (!Visible)
                return;

            // The position is given relative to the screen, but ImGui positions
            // windows within the viewport, which may be offset from the screen.
            // Positions are converted to and from the viewport's coordinate space.
            var viewportPos = ImGui.GetMainViewport ().Pos;
            if (setPosition) {
                float2 pos = viewportPos + position;
                ImGui.SetNextWindowPos (in pos, ImGuiCond.Always);
            }
            if (setSize)
                ImGui.SetNextWindowSize (in size, ImGuiCond.Always);
            // Applied for one frame only, so the user can drag and resize the window afterwards.
            setPosition = false;
            setSize = false;

            var flags = ImGuiWindowFlags.NoCollapse |
                ImGuiWindowFlags.NoSavedSettings |
                (fixedSize ? ImGuiWindowFlags.None : ImGuiWindowFlags.AlwaysAutoResize);

            // The widget ID is appended so that each window has a unique ID, allowing
            // multiple windows to share the same title.
            bool visible = true;
            try {
                if (ImGui.Begin (title + "###krpc-window-" + Id, ref visible, flags)) {
                    ImGui.BeginDisabled (!Enabled);
                    DrawChildren (false);
                    ImGui.EndDisabled ();
                }

                // The window's position and size are read back each frame, so that
                // dragging and resizing the window is reflected in subsequent reads.
                position = ImGui.GetWindowPos () - viewportPos;
                size = ImGui.GetWindowSize ();
            } finally {
                // ImGui requires End after every Begin, whatever Begin returned.
                ImGui.End ();
            }

            // ImGui signals that the window has been closed through the p_open
            // pointer, which hides the window, rather than destroying it.
            if (!visible)
                Visible = false;
        }

        // A window is not itself drawn as a widget; its title bar is drawn by
        // ImGui.Begin, and its children are drawn by DrawChildren.
        internal override void DrawWidget ()
        {
        }
    }
}
