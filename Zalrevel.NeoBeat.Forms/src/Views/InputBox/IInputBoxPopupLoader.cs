/*
 * Shows an input popup from an InputBoxDefinition, with a flag for secure input.
 */
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Views.InputBox
{
    public interface IInputBoxPopupLoader
    {
        void ShowPopup(InputBoxDefinition reference, bool isSecure);
    }
}
