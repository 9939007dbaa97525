/*
 * Shows a popup described by the given InputBoxDefinition.
 */
namespace Zalrevel.NeoBeat.Forms.Views.InputBox
{
    public interface IAlertBoxPopupLoader
    {
        void ShowPopup(InputBoxDefinition reference);
    }
}
