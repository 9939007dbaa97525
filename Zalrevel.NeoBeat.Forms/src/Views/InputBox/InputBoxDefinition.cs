/*
 * Holds the settings of a popup input or alert box and shows it through a loader from
 * DependencyService. Results come back through the PopupClosed event, raised by OnPopupClosed.
 */
using System;

using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Views.InputBox
{
    public class InputBoxDefinition
    {
        public string Text { get; set; }
        public string Title { get; set; }
        public string InputBoxText { get; set; }
        public string PositiveButton { get; set; }
        public string NegativeButton { get; set; }
        public bool IsSecure { get; set; }
        public bool IsMultiline { get; set; }
        public bool IsAlertMessage { get; set; }
        public int MinChars { get; set; }

        public InputBoxDefinition(string title, string text, string positiveButton, string negativeButton,
            bool isSecure = false, bool isAlertMessage = false, string inputBoxText = null, bool isMulitline = false, int minChars = 0)
        {
            Title = title;
            Text = text;
            PositiveButton = positiveButton;
            NegativeButton = negativeButton;
            IsSecure = isSecure;
            IsAlertMessage = isAlertMessage;
            InputBoxText = inputBoxText;
            IsMultiline = isMulitline;
            MinChars = minChars;
        }

        public event EventHandler<InputBoxArgs> PopupClosed;

        /// <summary>
        /// Copies the event to a local before invoking, so a subscriber removed in between cannot
        /// cause a null call.
        /// </summary>
        public void OnPopupClosed(InputBoxArgs e)
        {
            EventHandler<InputBoxArgs> handler = PopupClosed;
            handler?.Invoke(this, e);

        }

        public void Show()
        {
            // The alert loader gets only this definition, while the input loader also receives
            // IsSecure as a separate argument.
            if (IsAlertMessage)
            {
                DependencyService.Get<IAlertBoxPopupLoader>().ShowPopup(this);

            }
            else
            {
                DependencyService.Get<IInputBoxPopupLoader>().ShowPopup(this, IsSecure);
            }
        }
    }
}
