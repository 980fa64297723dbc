using Brutal.ImGuiApi;
using KRPC.Service;
using KRPC.Service.Attributes;
using System.Collections.Generic;

namespace KRPC.KSA.Services
{
	/// <summary>
	/// A widget that holds other widgets.
	/// </summary>
	public abstract class Container : Widget
	{
		/// <summary>
		/// The order of this list is the draw order.
		/// </summary>
		readonly List<Widget> children = new();

		/// <exclude/>
		protected Container(bool visible) : base(visible) { }

		/// <summary>
		/// Add a text label.
		/// </summary>
		[KRPCMethod]
		public Label AddLabel(string content, bool visible = true)
			=> Add(new Label(content, visible));

		/// <summary>
		/// Add a button.
		/// </summary>
		[KRPCMethod]
		public Button AddButton(string content, bool visible = true)
			=> Add(new Button(content, visible));

		/// <summary>
		/// Add an input field. Read <see cref="InputField.Value"/> each tick.
		/// </summary>
		[KRPCMethod]
		public InputField AddInputField(string label = "", bool visible = true)
			=> Add(new InputField(label, visible));

		/// <summary>
		/// Add a slider between minimum and maximum.
		/// </summary>
		[KRPCMethod]
		public Slider AddSlider(string label = "", float minimum = 0f, float maximum = 1f, bool visible = true)
			=> Add(new Slider(label, minimum, maximum, visible));

		/// <summary>
		/// Add a toggle box.
		/// </summary>
		[KRPCMethod]
		public Toggle AddToggle(string content, bool visible = true)
			=> Add(new Toggle(content, visible));

		/// <summary>
		/// Add a dropdown box chooseable between the options. Read <see cref="Dropdown.Value"/> for the string of the selected option.
		/// </summary>
		[KRPCMethod]
		public Dropdown AddDropdown(IList<string> options, string label = "", bool visible = true)
			=> Add(new Dropdown(label, options, visible));

		/// <summary>
		/// Add a horizontal line, to break up a column or a row.
		/// </summary>
		[KRPCMethod]
		public Separator AddSeparator(bool visible = true)
			=> Add(new Separator(visible));

		/// <summary>
		/// Add a row of widgets placed side by side.
		/// </summary>
		[KRPCMethod]
		public Row AddRow(bool visible = true)
			=> Add(new Row(visible));

		// Add a widget to this container.
		T Add<T>(T widget) where T : Widget
		{
			// The child records its container before it joins the list that draws it.
			widget.Parent = this;
			children.Add(widget);

			return widget;
		} // end

		// Remove a child widget, together with its own children.
		internal void Remove(Widget widget)
		{
			// A widget that is not a child here is ignored, so removing it twice does nothing.
			if (!children.Remove(widget))
				return;

			// The whole subtree is marked removed before the sweep runs.
			widget.Removed();
			GameState.Sweep();
		} // end

		// Removing the container takes its widgets with it.
		internal override void Removed()
		{
			// This recurses: each nested container takes its own children down in turn.
			base.Removed();

			foreach (var widget in children)
				widget.Removed();
		} // end

		// Draw the visible children, joined on one line for a row.
		protected void DrawChildren(bool sameLine)
		{
			// first tracks only drawn widgets. A hidden leading widget therefore never puts
			// SameLine before the first visible one.
			var first = true;

			foreach (var widget in children)
			{
				if (!widget.Visible)
					continue;

				if (sameLine && !first)
					ImGui.SameLine();

				widget.Draw();
				first = false;
			} // end for
		} // end
	} // end class
} // end namespace
