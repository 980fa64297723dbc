// Stands in for the game engine's Dear ImGui binding (Brutal.ImGuiApi). Nothing is rendered: each
// frame records what it draws as text lines, with a simple layout for positions and sizes, and
// clicks and typed text queued by a host program are taken by label by the next frame's widgets.
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;

namespace Brutal.ImGuiApi
{
    public enum ImGuiCond { Always = 1, Appearing = 8 }

    [Flags]
    public enum ImGuiWindowFlags { None = 0, NoCollapse = 1 << 5, AlwaysAutoResize = 1 << 6, NoSavedSettings = 1 << 8 }

    [Flags]
    public enum ImGuiChildFlags { Borders = 1 }

    [Flags]
    public enum ImGuiInputTextFlags { None = 0, CharsDecimal = 1 }

    public enum ImGuiMouseButton { Left = 0 }

    public enum ImGuiCol { Text = 0, Button = 21 }

    public delegate int ImGuiInputTextCallback (IntPtr data);

    /// <summary>
    /// An ImGui label or text.
    /// </summary>
    public readonly struct ImString
    {
        readonly string text;

        public ImString (string text)
        {
            this.text = text ?? string.Empty;
        }

        public static implicit operator ImString (string text) => new (text);
        public override string ToString () => text ?? string.Empty;
    }

    /// <summary>
    /// A text buffer of fixed capacity, edited in place by <see cref="ImGui.InputText"/>.
    /// </summary>
    public sealed class ImInputString
    {
        readonly int capacity;
        string text;

        public ImInputString (int capacity, string text)
        {
            this.capacity = capacity;
            Set (text);
        }

        // One byte of the capacity is the terminator, as in the native buffer.
        internal void Set (string value) => text = value.Length < capacity ? value : value.Substring (0, Math.Max (0, capacity - 1));
        public override string ToString () => text;
    }

    /// <summary>
    /// A colour with 8 bits per channel.
    /// </summary>
    public readonly struct ImColor8
    {
        public readonly byte R, G, B, A;

        ImColor8 (float4 c)
        {
            R = ToByte (c.R);
            G = ToByte (c.G);
            B = ToByte (c.B);
            A = ToByte (c.A);
        }

        static byte ToByte (float v) => (byte)Math.Round (Math.Clamp (v, 0f, 1f) * 255f);
        public static explicit operator ImColor8 (float4 c) => new (c);
        public override string ToString () => $"#{R:x2}{G:x2}{B:x2}{A:x2}";
    }

    /// <summary>
    /// The font; the stand-in has one.
    /// </summary>
    public readonly struct ImFontPtr
    {
    }

    /// <summary>
    /// The main viewport: the game's screen.
    /// </summary>
    public sealed class ImGuiViewportPtr
    {
        public float2 Pos { get; } = new (0f, 0f);
        public float2 Size { get; } = new (1920f, 1080f);
    }

    /// <summary>
    /// A draw list; each shape drawn is recorded as a line of the frame.
    /// </summary>
    public readonly struct ImDrawListPtr
    {
        readonly string name;

        internal ImDrawListPtr (string name)
        {
            this.name = name;
        }

        public void AddText (ImFontPtr font, float size, float2 position, ImColor8 colour, ImString text)
        {
            ImGui.Record ($"{name}: text \"{text}\" {colour} size {size:0.#} at ({position.X:0.#}, {position.Y:0.#})");
        }
    }

    /// <summary>
    /// Immediate-mode GUI calls. A frame runs from <see cref="NewFrame"/> to <see cref="Render"/>.
    /// </summary>
    public static class ImGui
    {
        const float CharWidth = 7f;
        const float FontSize = 13f;
        const float ItemSpacing = 4f;
        const float Padding = 8f;
        const float FramePadding = 4f;
        const float TitleHeight = FontSize + 2 * FramePadding;

        /// <summary>
        /// The size a new window opens at when it sets none.
        /// </summary>
        static readonly float2 defaultWindowSize = new (400f, 300f);

        sealed class Window
        {
            public string Header;
            public float2 Pos, Size, Cursor, LineStart, ItemMin, ItemMax, ContentMax;
            public bool AutoResize, SameLine;
            public int Indent;
        }

        sealed class Input
        {
            public string Label;
            public string Text;
            public int Skip;
        }

        static readonly ImGuiViewportPtr mainViewport = new ();
        static readonly Dictionary<string, Window> windows = new ();
        static readonly List<Window> windowStack = new ();
        static readonly Window screen = new () { Size = mainViewport.Size };
        static readonly List<string> idStack = new ();
        static readonly List<bool> disabledStack = new ();
        static readonly List<string> styleColours = new ();
        static readonly Dictionary<string, bool> openState = new ();
        static readonly List<string> openCombos = new ();
        static readonly bool[] mouseDown = new bool[3];
        static List<Input> pending = new ();
        static List<Input> inputs = new ();
        static List<string> frame = new ();
        static float2? nextPos, nextSize;
        static ImGuiCond nextPosCond, nextSizeCond;
        static bool? nextItemOpen;

        /// <summary>
        /// The label of the row being drawn by <c>ConsoleWidgets.BeginRow</c>; the widget in the row
        /// also takes input by it.
        /// </summary>
        internal static string RowLabel;

        /// <summary>
        /// The text lines that the last rendered frame drew.
        /// </summary>
        public static IReadOnlyList<string> LastFrame { get; private set; } = Array.Empty<string> ();

        /// <summary>
        /// Queue a click on the widget with the given visible label for the next frame. With
        /// <paramref name="occurrence"/> n, the n-th such widget of the frame takes it.
        /// </summary>
        public static void Click (string label, int occurrence = 1)
        {
            pending.Add (new Input { Label = label, Skip = occurrence - 1 });
        }

        /// <summary>
        /// Queue text to replace the content of the text field with the given label in the next frame.
        /// </summary>
        public static void Type (string label, string text, int occurrence = 1)
        {
            pending.Add (new Input { Label = label, Text = text, Skip = occurrence - 1 });
        }

        public static void SetMouseDown (ImGuiMouseButton button, bool down)
        {
            mouseDown[(int)button] = down;
        }

        public static bool IsMouseDown (ImGuiMouseButton button) => mouseDown[(int)button];

        /// <summary>
        /// Start a frame: the input queued since the last frame is taken by this frame's widgets.
        /// </summary>
        public static void NewFrame ()
        {
            frame = new List<string> ();
            inputs = pending;
            pending = new List<Input> ();
            idStack.Clear ();
            openCombos.Clear ();
            disabledStack.Clear ();
            styleColours.Clear ();
            windowStack.Clear ();
            screen.Cursor = screen.LineStart = new float2 (Padding, Padding);
        }

        /// <summary>
        /// End the frame; input that no widget took is noted in the record and dropped.
        /// </summary>
        public static void Render ()
        {
            foreach (var input in inputs)
                frame.Add ("! nothing labelled '" + input.Label + "' took " + (input.Text == null ? "the click" : "the text"));
            inputs = new List<Input> ();
            LastFrame = frame;
        }

        static Window Current => windowStack.Count > 0 ? windowStack[^1] : screen;

        internal static void Record (string text)
        {
            var window = Current;
            if (styleColours.Count > 0)
                text += " (" + styleColours[^1] + ")";
            if (window.SameLine && frame.Count > 0)
                frame[^1] += "  " + text;
            else
                frame.Add (new string (' ', 2 * (windowStack.Count + window.Indent)) + text);
        }

        /// <summary>
        /// Lay out an item of the given size at the cursor, and record it.
        /// </summary>
        static void Item (string text, float2 size)
        {
            var w = Current;
            if (Disabled)
                text += " (disabled)";
            Record (text);
            if (!w.SameLine)
                w.Cursor = w.LineStart = new float2 (Padding + 2 * Padding * w.Indent, w.Cursor.Y);
            w.SameLine = false;
            w.ItemMin = w.Pos + w.Cursor;
            w.ItemMax = w.ItemMin + size;
            w.ContentMax = new float2 (Math.Max (w.ContentMax.X, w.Cursor.X + size.X), Math.Max (w.ContentMax.Y, w.Cursor.Y + size.Y));
            w.LineStart = new float2 (w.Cursor.X + size.X + ItemSpacing, w.Cursor.Y);
            w.Cursor = new float2 (Padding + 2 * Padding * w.Indent, w.Cursor.Y + size.Y + ItemSpacing);
        }

        static bool Disabled => disabledStack.Any (x => x);

        static string Visible (string label)
        {
            var i = label.IndexOf ("##", StringComparison.Ordinal);
            return i < 0 ? label : label.Substring (0, i);
        }

        static string Id (string label)
        {
            var i = label.IndexOf ("###", StringComparison.Ordinal);
            return string.Join ("/", idStack) + "/" + (i < 0 ? label : label.Substring (i + 3));
        }

        /// <summary>
        /// Take the queued input for a widget with this label, if any; disabled widgets take none.
        /// </summary>
        static Input Take (string label, bool text)
        {
            if (Disabled)
                return null;
            var visible = Visible (label);
            var hidden = label.Length > visible.Length ? label.Substring (visible.Length).TrimStart ('#') : null;
            foreach (var input in inputs) {
                if ((input.Text != null) != text)
                    continue;
                if (input.Label != visible && input.Label != hidden && input.Label != RowLabel)
                    continue;
                if (input.Skip-- > 0)
                    continue;
                inputs.Remove (input);
                return input;
            }
            return null;
        }

        static float2 TextSize (string text) => new (text.Length * CharWidth, FontSize);
        internal static float2 FrameSize (string text) => TextSize (text) + new float2 (2 * FramePadding, 2 * FramePadding);

        public static void Text (ImString text) => Item (text.ToString (), TextSize (text.ToString ()));
        public static void TextWrapped (ImString text) => Text (text);
        public static void TextDisabled (ImString text) => Item (text + " (greyed)", TextSize (text.ToString ()));

        public static void TextColored (in float4 colour, ImString text)
        {
            var name = KSA.ConsoleStyle.NameOf (colour);
            Item (text + " (" + (name ?? colour.ToString ()) + ")", TextSize (text.ToString ()));
        }

        public static void Spacing ()
        {
            Current.Cursor += new float2 (0f, ItemSpacing);
        }

        public static void AlignTextToFramePadding ()
        {
        }

        public static void Separator () => Item ("----", new float2 (GetContentRegionAvail ().X, 1f));

        public static void SameLine () => SameLine (0f);

        /// <summary>
        /// Place the next item on the line of the last one, at <paramref name="offset"/> from the
        /// window's left edge, or after the last item when zero.
        /// </summary>
        public static void SameLine (float offset)
        {
            var w = Current;
            w.SameLine = true;
            w.Cursor = offset > 0f ? new float2 (offset, w.LineStart.Y) : w.LineStart;
        }

        public static float2 CalcTextSize (ImString text) => TextSize (Visible (text.ToString ()));
        public static float GetFontSize () => FontSize;
        public static ImFontPtr GetFont () => new ();
        public static float GetTextLineHeight () => FontSize;
        public static float GetTextLineHeightWithSpacing () => FontSize + ItemSpacing;
        public static float GetCursorPosX () => Current.Cursor.X;
        public static float2 GetContentRegionAvail () => new (Current.Size.X - Padding - Current.Cursor.X, Current.Size.Y - Padding - Current.Cursor.Y);
        public static float2 GetItemRectMin () => Current.ItemMin;
        public static float2 GetItemRectMax () => Current.ItemMax;

        public static void BeginDisabled (bool disabled) => disabledStack.Add (disabled);
        public static void EndDisabled () => disabledStack.RemoveAt (disabledStack.Count - 1);
        public static void PushID (string id) => idStack.Add (id);
        public static void PushID (int id) => idStack.Add (id.ToString (System.Globalization.CultureInfo.InvariantCulture));
        public static void PopID () => idStack.RemoveAt (idStack.Count - 1);

        /// <summary>
        /// Items drawn until the matching pop are recorded with the colour's name.
        /// </summary>
        public static void PushStyleColor (ImGuiCol item, in float4 colour) => styleColours.Add (item + " " + (KSA.ConsoleStyle.NameOf (colour) ?? colour.ToString ()));
        public static void PopStyleColor () => styleColours.RemoveAt (styleColours.Count - 1);

        public static bool Button (ImString label, ref float2? size)
        {
            var text = label.ToString ();
            Item ("[" + Visible (text) + "]", size ?? FrameSize (Visible (text)));
            return Take (text, false) != null;
        }

        public static bool Checkbox (ImString label, ref bool value)
        {
            var text = label.ToString ();
            if (Take (text, false) != null) {
                value = !value;
                Item (((value ? "[x] " : "[ ] ") + Visible (text)).TrimEnd (), FrameSize ("x" + Visible (text)));
                return true;
            }
            Item (((value ? "[x] " : "[ ] ") + Visible (text)).TrimEnd (), FrameSize ("x" + Visible (text)));
            return false;
        }

        public static bool InputText (ImString label, ImInputString buffer, ImGuiInputTextFlags flags, ImGuiInputTextCallback callback, nint userData)
        {
            var text = label.ToString ();
            var input = Take (text, true);
            if (input != null) {
                var typed = input.Text;
                // CharsDecimal lets through only what a decimal number is typed with.
                if (flags.HasFlag (ImGuiInputTextFlags.CharsDecimal))
                    typed = new string (typed.Where (c => "0123456789.+-*/".IndexOf (c) >= 0).ToArray ());
                buffer.Set (typed);
            }
            Item (Visible (text) + (Visible (text).Length > 0 ? ": " : string.Empty) + "[" + buffer + "]", new float2 (200f, FontSize + 2 * FramePadding));
            return input != null;
        }

        public static bool SliderFloat (ImString label, ref float value, float min, float max)
        {
            var text = label.ToString ();
            var input = Take (text, true);
            if (input != null && float.TryParse (input.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var typed))
                value = Math.Clamp (typed, min, max);
            Item (Visible (text) + ": <" + value.ToString ("0.###", System.Globalization.CultureInfo.InvariantCulture) + "> in " + min + ".." + max,
                new float2 (200f, FontSize + 2 * FramePadding));
            return input != null;
        }

        public static void SetNextItemOpen (bool open) => nextItemOpen = open;

        /// <summary>
        /// The open state is kept per ID; a click toggles it.
        /// </summary>
        public static bool CollapsingHeader (ImString label)
        {
            var text = label.ToString ();
            var id = Id (text);
            openState.TryGetValue (id, out var open);
            if (nextItemOpen.HasValue)
                open = nextItemOpen.Value;
            nextItemOpen = null;
            if (Take (text, false) != null)
                open = !open;
            openState[id] = open;
            Item ((open ? "v " : "> ") + Visible (text), new float2 (GetContentRegionAvail ().X, FontSize + 2 * FramePadding));
            return open;
        }

        /// <summary>
        /// A click on the combo opens or closes its list; while open, its items are drawn.
        /// </summary>
        public static bool BeginCombo (ImString label, ImString preview)
        {
            var text = label.ToString ();
            var id = Id (text);
            openState.TryGetValue (id, out var open);
            if (Take (text, false) != null)
                open = !open;
            openState[id] = open;
            Item (Visible (text) + (Visible (text).Length > 0 ? ": " : string.Empty) + "<" + preview + (open ? " ^>" : " v>"), new float2 (200f, FontSize + 2 * FramePadding));
            if (open) {
                Current.Indent++;
                openCombos.Add (id);
            }
            return open;
        }

        public static bool Selectable (ImString label, bool selected)
        {
            var text = label.ToString ();
            Item ((selected ? "(o) " : "( ) ") + Visible (text), new float2 (200f, FontSize));
            if (Take (text, false) == null)
                return false;
            // Choosing an item closes the combo it is in.
            if (openCombos.Count > 0)
                openState[openCombos[^1]] = false;
            return true;
        }

        public static void EndCombo ()
        {
            Current.Indent--;
            openCombos.RemoveAt (openCombos.Count - 1);
        }

        public static bool BeginChild (ImString id, ref float2? size, ImGuiChildFlags flags)
        {
            Item ("[" + id + "]", new float2 (0f, 0f));
            Current.Indent++;
            return true;
        }

        public static void EndChild ()
        {
            Current.Indent--;
        }

        public static ImGuiViewportPtr GetMainViewport () => mainViewport;
        public static ImDrawListPtr GetBackgroundDrawList (ImGuiViewportPtr viewport) => new ("background");

        public static void SetNextWindowPos (in float2 pos, ImGuiCond cond)
        {
            nextPos = pos;
            nextPosCond = cond;
        }

        public static void SetNextWindowSize (in float2 size, ImGuiCond cond)
        {
            nextSize = size;
            nextSizeCond = cond;
        }

        /// <summary>
        /// A window keeps its position and size between frames. A new window opens below and to the
        /// right of the last one, at the default size. A click on "Close &lt;title&gt;" closes it.
        /// </summary>
        public static bool Begin (ImString name, ref bool open, ImGuiWindowFlags flags)
        {
            return Begin (name.ToString (), true, ref open, flags);
        }

        /// <summary>
        /// Begin a window that has no close button, such as a modal popup.
        /// </summary>
        internal static bool Begin (string name, ImGuiWindowFlags flags)
        {
            var open = true;
            return Begin (name, false, ref open, flags);
        }

        static bool Begin (string text, bool closable, ref bool open, ImGuiWindowFlags flags)
        {
            var id = Id (text);
            var isNew = !windows.TryGetValue (id, out var window);
            if (isNew) {
                var offset = 60f + 20f * windows.Count;
                window = new Window { Pos = new float2 (offset, offset), Size = defaultWindowSize };
                windows[id] = window;
            }
            if (nextPos.HasValue && (nextPosCond == ImGuiCond.Always || isNew))
                window.Pos = nextPos.Value;
            if (nextSize.HasValue && (nextSizeCond == ImGuiCond.Always || isNew))
                window.Size = nextSize.Value;
            nextPos = nextSize = null;
            window.Header = Visible (text);
            window.AutoResize = flags.HasFlag (ImGuiWindowFlags.AlwaysAutoResize);
            window.SameLine = false;
            window.Indent = 0;
            window.ContentMax = new float2 (0f, 0f);
            window.Cursor = window.LineStart = new float2 (Padding, TitleHeight + Padding);
            if (closable && Take ("Close " + window.Header, false) != null)
                open = false;
            Item ("== " + window.Header + " ==" + (closable ? "  [Close " + window.Header + "]" : string.Empty), new float2 (0f, 0f));
            windowStack.Add (window);
            idStack.Add (id);
            return true;
        }

        public static float2 GetWindowPos () => Current.Pos;
        public static float2 GetWindowSize () => Current.Size;

        /// <summary>
        /// An auto-resizing window takes the size of what it drew.
        /// </summary>
        public static void End ()
        {
            var window = Current;
            if (window.AutoResize)
                window.Size = window.ContentMax + new float2 (Padding, Padding);
            windowStack.RemoveAt (windowStack.Count - 1);
            idStack.RemoveAt (idStack.Count - 1);
        }
    }
}
