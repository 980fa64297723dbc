/*
 * Widget drawn as a single ImGui separator line, with no state of its own.
 */
using Brutal.ImGuiApi;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services;

/// <summary>
/// A horizontal line.
/// </summary>
[KRPCClass(Service = "KSA")]
public sealed class Separator : Widget
{
    internal Separator(bool visible) : base(visible)
    {
    }

    internal override void DrawWidget() => ImGui.Separator();
}
