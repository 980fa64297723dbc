using System;
using Brutal.ImGuiApi;
using KRPC.Service.Attributes;

namespace KRPC.KSA.Services;

/// <summary>
/// A floating-point slider that can be interacted with.
/// </summary>
[KRPCClass(Service = "KSA")]
public sealed class Slider : Widget
{
    private string label;

    private float value;

    private float minimum;

    private float maximum;

    internal Slider(string label, float minimum, float maximum, bool visible) : base(visible)
    {
        // The negated comparison also rejects NaN bounds, not only equal or reversed ones.
        if (!(minimum < maximum))
            throw new ArgumentException("The minimum must be less than the maximum");
        Label = label;
        this.minimum = minimum;
        this.maximum = maximum;
        // The value starts at the minimum.
        value = minimum;
    }

    /// <summary>
    /// The text label.
    /// </summary>
    [KRPCProperty]
    public string Label
    {
        get => label;
        set => label = value ?? throw new ArgumentNullException(nameof(value));
    }
    
    /// <summary>
    /// The floating-point value.
    /// </summary>
    [KRPCProperty]
    public float Value
    {
        get => value;
        // Out-of-range values are clamped silently rather than rejected.
        set => this.value = Math.Clamp(value, minimum, maximum);
    }
    
    /// <summary>
    /// The minimum value.
    /// </summary>
    [KRPCProperty]
    public float Minimum
    {
        get => minimum;
        set
        {
            if (!(value < maximum))
                throw new ArgumentOutOfRangeException(nameof(Minimum));
            minimum = value;
            // Reapplies the clamp so the current value stays inside the new bounds.
            Value = this.value;
        }
    }
    
    /// <summary>
    /// The maximum value.
    /// </summary>
    [KRPCProperty]
    public float Maximum
    {
        get => maximum;
        set
        {
            if (!(value > minimum))
                throw new ArgumentOutOfRangeException(nameof(Maximum));
            maximum = value;
            Value = this.value;
        }
    }
    
    /// <summary>
    /// Whether the user has interacted with the slider.
    /// </summary>
    [KRPCProperty]
    public bool Changed { get; set; }
    
    internal override void DrawWidget()
    {
        // ImGui writes the user's value straight into the field, bypassing the Value setter.
        // Changed stays true until a script resets it.
        if (ImGui.SliderFloat(ItemLabel(label), ref value, minimum, maximum))
            Changed = true;
        RecordItem();
    }
}
