using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KRPC.Service.Attributes;
using KRPC.Utils;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A widget, drawn with ImGui each frame.
    /// </summary>
    public abstract class Widget : IGameObjectState
    {
        /// <summary>
        /// Ids start at 1 and are never reused within the process.
        /// </summary>
        static int nextId;

        bool removed;
        Tuple<float2, float2> screenRect;
        int steadyFrames;

        internal abstract void DrawWidget ();

        /// <summary>
        /// A widget starts enabled.
        /// </summary>
        protected Widget (bool visible)
        {
            // Every widget gets a distinct Id, so ImGui IDs of sibling widgets do not collide.
            Id = ++nextId;
            Visible = visible;
            Enabled = true;
        }

        /// <summary>
        /// The widget's unique identifier, pushed as its ImGui ID.
        /// </summary>
        protected int Id { get; }

        internal Container Parent { get; set; }

        public GameObjectState GameObjectState => removed ? GameObjectState.Destroyed : GameObjectState.Available;

        internal virtual void Removed ()
        {
            removed = true;
        }

        /// <summary>
        /// Whether the widget is drawn.
        /// </summary>
        [KRPCProperty]
        public bool Visible { get; set; }

        /// <summary>
        /// Whether the widget is interactive. Disabled widgets are drawn greyed out.
        /// </summary>
        [KRPCProperty]
        public bool Enabled { get; set; }

        /// <summary>
        /// Removes the widget.
        /// </summary>
        [KRPCMethod]
        public void Remove ()
        {
            // A widget with no parent is treated as a top-level window.
            if (Parent is not null)
                Parent.Remove (this);
            else
                KRPC.KSA.Utils.Windows.Remove ((Window)this);
        }

        /// <summary>
        /// The widget's on-screen rectangle, as minimum and maximum corners in ImGui
        /// viewport coordinates. null until it has stayed the same for several frames.
        /// </summary>
        public Tuple<float2, float2> ScreenRect => steadyFrames >= 3 ? screenRect : null;

        /// <summary>
        /// Returning before PushID keeps the push/pop and disabled pairs balanced. An invisible
        /// widget records no rectangle, so ScreenRect keeps its last value.
        /// </summary>
        internal virtual void Draw ()
        {
            if (!Visible)
                return;
            ImGui.PushID (Id);
            // Disabled scopes nest, so a disabled container greys out all its children.
            ImGui.BeginDisabled (!Enabled);
            DrawWidget ();
            ImGui.EndDisabled ();
            ImGui.PopID ();
        }

        /// <summary>
        /// Must be called straight after the item it measures, since ImGui reports the last item's
        /// rectangle. For example, equal rectangles recorded on four frames count 0, 1, 2, 3, and
        /// only then does ScreenRect return them.
        /// </summary>
        protected void RecordItem ()
        {
            var rect = Tuple.Create (ImGui.GetItemRectMin (), ImGui.GetItemRectMax ());
            steadyFrames = rect.Equals (screenRect) ? steadyFrames + 1 : 0;
            screenRect = rect;
        }

        /// <summary>
        /// The text after "###" alone forms the ImGui ID, so the label can change without changing
        /// the ID. Uniqueness comes from the pushed widget Id.
        /// </summary>
        protected static string ItemLabel (string text)
        {
            return text + "###item";
        }
    }
}
