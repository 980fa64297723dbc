using System;
using System.Collections.Generic;
using KRPC.Service.Attributes;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KRPC.KSA.Services
{
  /// <summary>
  /// A dropdown containing a list of options, which the user can select from.
  /// </summary>
  [KRPCClass (Service = "KSA")]
  public sealed class Dropdown: Widget
  {
    private string label;
    private IList<string> options;
    private int selectedIndex = -1;
    private readonly List<float2> optionCenters = new List<float2> ();

    internal Dropdown (string label, IList<string> options, bool visible) : base (visible)
    {
      Label = label;
      Options = options;
    }

    /// <summary>
    /// The text displayed in the widget.
    /// </summary>
    [KRPCProperty]
    public string Label {
      get { return label; }
      set {
        if (value == null)
          throw new ArgumentNullException ("value");
        label = value;
      }
    }

    /// <summary>
    /// The text displayed for each option, in order.
    /// </summary>
    [KRPCProperty]
    public IList<string> Options {
      // A copy is returned, so changing the returned list does not change the dropdown.
      get { return new List<string> (options); }
      set {
        if (value == null)
          throw new ArgumentNullException ("value");
        // Every entry is checked before anything is assigned, so a rejected list leaves the old
        // options in place.
        foreach (var option in value)
        {
          if (option == null)
            throw new ArgumentNullException ("value");
        }
        options = new List<string> (value);
        // The selection is cleared if it no longer points into the new list.
        if (selectedIndex >= options.Count)
          selectedIndex = -1;
      }
    }

    /// <summary>
    /// The index of the selected option, starting at zero, or negative one when no option is
    /// selected. Setting the index selects the option.
    /// </summary>
    [KRPCProperty]
    public int SelectedIndex {
      get { return selectedIndex; }
      set {
        // The valid range is -1 to Count - 1.
        if (value < -1 || value >= options.Count)
          throw new ArgumentOutOfRangeException ("SelectedIndex");
        selectedIndex = value;
      }
    }

    /// <summary>
    /// Whether the user changed the selected option.
    /// </summary>
    [KRPCProperty]
    public bool Changed { get; set; }

    /// <summary>
    /// The screen centers of the options that were last drawn, in pixels, in order.
    /// </summary>
    public IList<float2> OptionCenters {
      get { return optionCenters; }
    }

    internal override void DrawWidget ()
    {
      // Cleared on each draw, so the centres describe only the last drawn frame. The list stays
      // empty while the combo is closed.
      optionCenters.Clear ();
      string preview = selectedIndex >= 0 ? options[selectedIndex] : string.Empty;
      if (!ImGui.BeginCombo ((ImString) ItemLabel (label), (ImString) preview))
      {
        RecordItem ();
        return;
      }
      for (int i = 0; i < options.Count; i++)
      {
        // Pushing the index as the ID keeps options with the same text distinct.
        ImGui.PushID (i);
        if (ImGui.Selectable ((ImString) options[i], i == selectedIndex))
        {
          selectedIndex = i;
          // Changed is set only by a user click, not by the SelectedIndex setter.
          Changed = true;
        }
        // The centre is the midpoint of the item's rectangle. For example, (10, 20) to (110, 40)
        // gives (60, 30).
        optionCenters.Add ((ImGui.GetItemRectMin () + ImGui.GetItemRectMax ()) * 0.5f);
        ImGui.PopID ();
      }
      ImGui.EndCombo ();
    }
  }
}
