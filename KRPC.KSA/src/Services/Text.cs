using System;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KRPC.KSA.Utils;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services;

/// <summary>
/// Screen-space text, located by a position rigidly attached to a reference frame. A dark shadow keeps it readable.
/// </summary>
[KRPCClass(Service = "KSA")]
public class Text : Drawable
{
    private double3 position;
    private string content;
    private float size;

    internal Text(string content, Tuple<double, double, double> position, float size, ReferenceFrame referenceFrame, bool visible) : base(referenceFrame, visible)
    {
        Content = content;
        Position = position;
        Size = size;
    }

    /// <summary>
    /// String displayed. There is no default.
    /// </summary>
    [KRPCProperty]
    public string Content
    {
        get => content;
        set => content = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Displayed point, in m from the reference frame's origin.
    /// The text is centered on that point's projection on the screen.
    /// </summary>
    [KRPCProperty]
    public Tuple<double, double, double> Position
    {
        get => position.ToTuple();
        set => position = value.ToVector();
    }

    /// <summary>
    /// Text size, in pixels.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the size is not positive.</exception>
    [KRPCProperty]
    public float Size
    {
        get => size;
        set
        {
            // The negated comparison rejects NaN as well as zero and negatives.
            if (!(value > 0f))
                throw new ArgumentOutOfRangeException(nameof(Size));
            size = value;
        }
    }

    internal override void DrawOverlay(ImDrawListPtr drawList, global::KSA.Camera camera, float2 origin)
    {
        if (content.Length == 0)
            return;

        var screen = camera.EgoToScreen(ToEgo(camera, position), true);
        // A NaN coordinate is skipped rather than drawn at an undefined position.
        if (float.IsNaN(screen.X) || float.IsNaN(screen.Y))
            return;

        // The measurement is at the current font size, so it is rescaled to the requested size.
        // For example, 100×13 measured at 13 px with size 26 becomes 200×26.
        var textSize = ImGui.CalcTextSize(content) * (size / ImGui.GetFontSize());
        // Subtracting half the size centers the text on the projected point.
        var background = origin + screen - textSize * 0.5f;
        var shadow = background + new float2(1f, 1f);
        var font = ImGui.GetFont();
        // The shadow is drawn first, 1 px down-right, so the colored text lands on top of it.
        drawList.AddText(font, size, shadow, (ImColor8)new float4(0f, 0f, 0f, 1f), content);
        drawList.AddText(font, size, background, (ImColor8)GizmoColor, content);
    }
}
