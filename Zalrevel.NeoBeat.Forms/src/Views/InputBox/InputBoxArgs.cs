/*
 * Holds the entered text and the chosen button of a closed input box.
 */
namespace Zalrevel.NeoBeat.Forms.Views.InputBox
{
    public class InputBoxArgs
    {
        public string Text { get; set; }
        public string Button { get; set; }

    }
}
