// Stands in for the game's popups (KSA.Popup, PopupButton<T>, PopupButtonKind): a popup shows from
// its construction, and the game's GUI pass draws it each frame until it is made inactive.
using System;
using System.Collections.Generic;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA
{
    public enum PopupButtonKind { Normal, Primary, Accent }

    /// <summary>
    /// A button of a popup's button row.
    /// </summary>
    public sealed class PopupButton<T>
    {
        internal PopupButton (string label, Action<T> onClick, PopupButtonKind kind)
        {
            Label = label;
            OnClick = onClick;
            Kind = kind;
        }

        public string Label { get; }
        public PopupButtonKind Kind { get; }
        internal Action<T> OnClick { get; }
    }

    public abstract class Popup
    {
        static readonly List<Popup> shown = new ();
        static int count;
        bool active;

        protected Popup ()
        {
            WindowId = "popup-" + ++count;
            Active = true;
        }

        public string WindowId { get; }

        /// <summary>
        /// A popup is drawn while active; once inactive it is gone.
        /// </summary>
        public bool Active {
            get { return active; }
            set {
                active = value;
                shown.Remove (this);
                if (value)
                    shown.Add (this);
            }
        }

        protected abstract void OnDrawUi ();

        protected static PopupButton<T> CreateButton<T> (string label, Action<T> onClick, PopupButtonKind kind = PopupButtonKind.Normal)
        {
            return new PopupButton<T> (label, onClick, kind);
        }

        /// <summary>
        /// Begin the popup's modal window, at least <paramref name="viewportFraction"/> of the main
        /// viewport in size, and fitted to its content when <paramref name="fitContent"/> is set.
        /// A popup's modal is open while the popup is active.
        /// </summary>
        protected bool BeginConsoleModal (ReadOnlySpan<char> id, ReadOnlySpan<char> title, float2 viewportFraction = default, bool fitContent = false)
        {
            var screen = ImGui.GetMainViewport ().Size;
            if (viewportFraction.X > 0f)
                ImGui.SetNextWindowSize (new float2 (screen.X * viewportFraction.X, screen.Y * viewportFraction.Y), ImGuiCond.Appearing);
            return ImGui.Begin ("modal " + title.ToString () + "###" + id.ToString (),
                fitContent ? ImGuiWindowFlags.AlwaysAutoResize : ImGuiWindowFlags.None);
        }

        protected static void CenteredWrappedText (ReadOnlySpan<char> text) => ImGui.TextWrapped (text.ToString ());

        /// <summary>
        /// Close the body begun by ConsoleStyle.BeginBody, popping the widget styles it pushed.
        /// </summary>
        protected static void EndConsoleBody ()
        {
            ConsoleStyle.InBody = false;
            ConsoleStyle.WidgetStyles = 0;
            ImGui.Separator ();
        }

        /// <summary>
        /// Draw the buttons on one row; a click runs the button's action with the popup.
        /// </summary>
        protected static void DrawConsoleButtonRow<T> (T popup, PopupButton<T>[] buttons)
        {
            for (var i = 0; i < buttons.Length; i++) {
                if (i > 0)
                    ImGui.SameLine ();
                var button = buttons[i];
                var clicked = button.Kind == PopupButtonKind.Normal ? ConsoleWidgets.Button (button.Label)
                    : button.Kind == PopupButtonKind.Primary ? ConsoleWidgets.PositiveButton (button.Label)
                    : Accented (button.Label);
                if (clicked)
                    button.OnClick (popup);
            }
        }

        static bool Accented (string label)
        {
            ImGui.PushStyleColor (ImGuiCol.Button, ConsoleStyle.Accent);
            float2? size = null;
            var clicked = ImGui.Button (label, ref size);
            ImGui.PopStyleColor ();
            return clicked;
        }

        protected static void EndConsoleModal () => ImGui.End ();

        /// <summary>
        /// The game's GUI pass over the popups that are shown.
        /// </summary>
        public static void DrawAll ()
        {
            foreach (var popup in shown.ToArray ())
                popup.OnDrawUi ();
        }
    }
}
