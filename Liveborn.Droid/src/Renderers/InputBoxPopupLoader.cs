/*
 * Shows an InputBoxDefinition as a native dialog with one text field, with its title, message and
 * prefilled text taken from the definition. Only the positive button reports back, through
 * OnPopupClosed.
 */
using System;
using Android.App;
using Android.Content;
using Android.Text;
using Android.Widget;
using Zalrevel.NeoBeat.Forms.Views.InputBox;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.Renderers.InputBoxPopupLoader))]
namespace Liveborn.Droid.Renderers
{
    public class InputBoxPopupLoader : IInputBoxPopupLoader
    {
        public void ShowPopup(InputBoxDefinition popup, bool isSecure)
        {
            CreateSingleLineInputBox(popup, isSecure);
        }

        void CreateSingleLineInputBox(InputBoxDefinition popup, bool isSecure)
        {
            var alertDialog = new AlertDialog.Builder(MainActivity.Instance);
            alertDialog.SetTitle(popup.Title);
            alertDialog.SetMessage(popup.Text);

            EditText input = new EditText(MainActivity.Instance);
            if (popup.IsMultiline)
            {
                // Multiline input gets ten visible lines; single-line fields keep the default
                // height.
                input.SetLines(10);
            }

            // For example, a multiline, secure box combines text, sentence capitals, multiline and
            // password masking.
            input.InputType = InputTypes.ClassText | InputTypes.TextFlagCapSentences | (popup.IsMultiline ? InputTypes.TextFlagMultiLine : 0) | (isSecure ? InputTypes.TextVariationPassword : 0);
            input.Text = popup.InputBoxText;
            alertDialog.SetView(input);

            alertDialog.SetPositiveButton(popup.PositiveButton, (sender, e) =>
            {
                // The text is trimmed, so leading and trailing spaces never reach the callback.
                popup.OnPopupClosed(new InputBoxArgs() { Button = popup.PositiveButton, Text = input.Text.Trim() });
            });

            alertDialog.SetNegativeButton(popup.NegativeButton, (sender, e) =>
            {
                // Cancelling closes the dialog without calling OnPopupClosed.
                return;
            });
            alertDialog.Show();
        }
    }
}
