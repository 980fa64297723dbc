/*
 * Shows a modal popup with a centred, wrapped message and one button per answer, in the order
 * given. The first answer gets the primary button style. Clicking a button closes the popup and
 * then runs that answer's action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.Numerics;
using KSA;
using StarMap.API;

namespace KRPC.KSA.UI
{
    /// <summary>
    /// Popup that prompts for a choice, answered by a button.
    /// </summary>
    internal sealed class PromptPopup : Popup
    {
        private readonly string message;
        private readonly PopupButton<PromptPopup>[] buttons;

        /// <summary>
        /// Answers, keyed by button label.
        /// </summary>
        public PromptPopup (string text, IList<KeyValuePair<string, Action>> answers)
        {
            message = text;
            buttons = answers
                .Select ((answer, i) => CreateButton<PromptPopup> (answer.Key, popup => {
                    // The popup is closed before the action runs.
                    popup.Active = false;
                    answer.Value ();
                }, i == 0 ? PopupButtonKind.Primary : PopupButtonKind.Normal))
                .ToArray ();
        }

        protected override void OnDrawUi ()
        {
            // Nothing is drawn unless the modal opens, and each Begin call made below is paired
            // with its End.
            if (!BeginConsoleModal (WindowId, "kRPC"))
                return;
            ConsoleStyle.BeginBody ();
            ConsoleStyle.PushWidgetStyle ();
            CenteredWrappedText (message);
            EndConsoleBody ();
            DrawConsoleButtonRow (this, buttons);
            EndConsoleModal ();
        }
    }
}
