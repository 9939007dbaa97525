// Stands in for the Xamarin.Forms.InputKit package: RadioButtonGroupView (Plugin.InputKit.Shared.Controls).
using System.Linq;
using Xamarin.Forms;

namespace Plugin.InputKit.Shared.Controls
{
    /// <summary>
    /// Holds radio buttons of which at most one is checked.
    /// </summary>
    public class RadioButtonGroupView : StackLayout
    {
        public RadioButtonGroupView()
        {
            ChildAdded += (sender, e) =>
            {
                if (e.Element is RadioButton radioButton)
                {
                    radioButton.Clicked += (s, args) => SelectedIndex = Children.OfType<RadioButton>().ToList().IndexOf(radioButton);
                }
            };
        }

        /// <summary>
        /// The index of the checked button among the group's radio buttons; -1 when none is.
        /// </summary>
        public int SelectedIndex
        {
            get => Children.OfType<RadioButton>().ToList().FindIndex(b => b.IsChecked);
            set
            {
                var index = 0;
                foreach (var radioButton in Children.OfType<RadioButton>())
                {
                    radioButton.IsChecked = index++ == value;
                }
            }
        }
    }
}
