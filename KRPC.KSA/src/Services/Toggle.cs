using System;
using Brutal.ImGuiApi;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services;

/// <summary>
/// Carries a boolean.
/// </summary>
[KRPCClass(Service = "KSA")]
public sealed class Toggle : Widget
{
    private string content;
    private bool isChecked;

    internal Toggle(string content, bool visible) : base(visible)
    {
        Content = content;
    }

    /// <summary>
    /// Label shown beside the checkbox.
    /// </summary>
    [KRPCProperty]
    public string Content
    {
        get => content;
        set => content = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Carried boolean.
    /// </summary>
    [KRPCProperty]
    public bool Checked
    {
        get => isChecked;
        // Setting this from a client does not set Changed.
        set => isChecked = value;
    }

    /// <summary>
    /// Whether the user has clicked the checkbox since this flag was last reset.
    /// </summary>
    [KRPCProperty]
    public bool Changed { get; set; }

    internal override void DrawWidget()
    {
        // Changed is only ever set here and never cleared by drawing, so it stays true until a
        // client resets it.
        if (ImGui.Checkbox(ItemLabel(content), ref isChecked))
            Changed = true;
        RecordItem();
    }
}
