/*
 * Builds the NeoBeat switch overlay: a dimming white layer under a centred card. The card holds a
 * title, a scrollable list of NeoBeat rows and a cancel button. Visibility, texts and commands all
 * come from bindings to the list view model, and each row binds to its own NeoBeat item.
 */
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionRegistration.ChangeNeoBeat
{
    /// <summary>
    /// Overlay listing the NeoBeats to switch to; bound to a ChangeNeoBeatPopupListViewModel. A
    /// tap on a row runs its SwitchCommand.
    /// </summary>
    public class ChangeNeoBeatPopupList : ContentView
    {
        public ChangeNeoBeatPopupList()
        {
            this.SetBinding(IsVisibleProperty, nameof(ChangeNeoBeatPopupListViewModel.NeoBeatListVisible));

            var title = new Label
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = StyleGuide.DarkGreyText,
                HorizontalTextAlignment = TextAlignment.Center
            };
            title.SetBinding(Label.TextProperty, nameof(ChangeNeoBeatPopupListViewModel.NeoBeatSwitchLabel));

            var rows = new StackLayout { Spacing = 1 };
            // BindableLayout makes one row for each item of NeoBeats and sets that item as the
            // row's BindingContext.
            rows.SetBinding(BindableLayout.ItemsSourceProperty, nameof(ChangeNeoBeatPopupListViewModel.NeoBeats));
            BindableLayout.SetItemTemplate(rows, new DataTemplate(() =>
            {
                var row = new Label { Padding = new Thickness(12) };
                row.SetBinding(Label.TextProperty, nameof(VisibleNeoBeatViewModel.DisplayName));
                row.SetBinding(Label.TextColorProperty, nameof(VisibleNeoBeatViewModel.TextColor));
                row.SetBinding(BackgroundColorProperty, nameof(VisibleNeoBeatViewModel.BackgroundColor));
                var tap = new TapGestureRecognizer();
                // The row's context is the NeoBeat item, so the command is reached through this
                // view's BindingContext, the list view model.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext." + nameof(ChangeNeoBeatPopupListViewModel.SwitchCommand), source: this));
                // The path "." passes the row's own NeoBeat item as the parameter of
                // SwitchCommand.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                row.GestureRecognizers.Add(tap);
                return row;
            }));

            var cancelButton = new Button { TextColor = StyleGuide.DarkGreyText, BackgroundColor = StyleGuide.GreyBackground };
            cancelButton.SetBinding(Button.TextProperty, nameof(ChangeNeoBeatPopupListViewModel.CancelText));
            cancelButton.SetBinding(Button.CommandProperty, nameof(ChangeNeoBeatPopupListViewModel.CancelCommand));

            // The 80% opaque white box fills the grid behind the frame and shades the page below
            // it.
            Content = new Grid
            {
                Children =
                {
                    new BoxView { Color = Color.White, Opacity = 0.8 },
                    new Frame
                    {
                        Margin = new Thickness(24),
                        VerticalOptions = LayoutOptions.Center,
                        Content = new StackLayout { Children = { title, new ScrollView { Content = rows }, cancelButton } }
                    }
                }
            };
        }
    }
}
