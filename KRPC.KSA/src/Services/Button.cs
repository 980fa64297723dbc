using Brutal.ImGuiApi;
using Brutal.Numerics;
using KRPC.Service;
using KRPC.Service.Attributes;
using System;

namespace KRPC.KSA.Services
{
	/// <summary>
	/// A clickable button. Use <see cref="Clicked"/> to read and clear the press.
	/// </summary>
	[KRPCClass(Service = "KSA")]
	public sealed class Button : Widget
	{
		string content;

		internal Button(string content, bool visible) : base(visible)
		{
			Content = content;
		}

		/// <summary>
		/// The content of the button.
		/// </summary>
		[KRPCProperty]
		public string Content { get => content; set => content = value ?? throw new ArgumentNullException(nameof(value)); }

		/// <summary>
		/// Whether the button has been clicked. It stays true until you set it to <c>false</c>.
		/// </summary>
		[KRPCProperty]
		public bool Clicked { get; set; }

		internal override void DrawWidget()
		{
			var label = (ImString)ItemLabel(content);
			float2? size = null;

			// ImGui.Button is true only in the frame the press happens, so Clicked latches it
			// until the client sets it back to false. A client that polls between frames still
			// sees the press.
			if (ImGui.Button(label, ref size))
				Clicked = true;

			RecordItem();
		}
	}
}
