using System;
using Brutal.ImGuiApi;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// A text field.
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public sealed class InputField : Widget
    {
        /// <summary>
        /// Fixed buffer size given to the text buffer on every draw.
        /// </summary>
        const int Capacity = 1024;

        string label;
        string value = string.Empty;

        internal InputField(string label, bool visible) : base(visible)
        {
            Label = label;
        }

        /// <summary>
        /// The text label.
        /// </summary>
        /// <returns>The text.</returns>
        [KRPCProperty(Nullable = false)]
        public string Label
        {
            get => label;
            set => label = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>
        /// The input value.
        /// </summary>
        /// <returns>The value.</returns>
        [KRPCProperty(Nullable = false)]
        public string Value
        {
            get => value;
            set => this.value = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>
        /// Whether the value changed last frame.
        /// </summary>
        /// <returns>Whether it changed.</returns>
        [KRPCProperty]
        public bool Changed { get; set; }

        /// <inheritdoc/>
        internal override void DrawWidget()
        {
            // The buffer is rebuilt from value each frame, so text set through Value shows on the
            // next draw.
            ImInputString input = new(Capacity, value);
            // value is copied back only when InputText reports an edit.
            if (ImGui.InputText(ItemLabel(label), input, 0, null, nint.Zero))
            {
                value = input.ToString();
                // Only set to true here. It stays true until something else sets it to false.
                Changed = true;
            }

            RecordItem();
        }
    }
}
