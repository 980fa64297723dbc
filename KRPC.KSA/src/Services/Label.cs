using KRPC.Service.Attributes;

namespace KRPC.KSA.Services
{
    /// <summary>
    /// Static text displayed on a UI canvas
    /// </summary>
    [KRPCClass(Service = "KSA")]
    public sealed class Label : Widget
    {
        string content;

        internal Label (string content, bool visible) : base(visible)
        {
            Content = content;
        }

        /// <summary>
        /// Text of the label
        /// </summary>
        [KRPCProperty]
        public string Content
        {
            get => content;
            // Null is rejected so that ImGui.Text always receives a string. The constructor goes
            // through this setter to get the same check.
            set => content = value ?? throw new System.ArgumentNullException(nameof(value));
        }

        internal override void DrawWidget ()
        {
            Brutal.ImGuiApi.ImGui.Text(content);
            RecordItem();
        }
    }
}
