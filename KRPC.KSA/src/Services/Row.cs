/*
 * Container widget that draws its children by calling DrawChildren with true.
 */
using Brutal.ImGuiApi;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services;

/// <summary>
/// Arranges its children horizontally.
/// </summary>
[KRPCClass(Service = "KSA")]
public sealed class Row : Container
{
    internal Row(bool visible) : base(visible)
    {
    }

    internal override void DrawWidget() => DrawChildren(true);
}
