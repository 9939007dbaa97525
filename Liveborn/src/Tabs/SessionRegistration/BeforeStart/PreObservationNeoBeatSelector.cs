using Plugin.InputKit.Shared.Controls;
using Xamarin.Forms;
using RadioButton = Plugin.InputKit.Shared.Controls.RadioButton;

namespace Liveborn.Tabs.SessionRegistration.BeforeStart
{
    /// <summary>
    /// Lets staff lock the session to one linked NeoBeat: a collapsed line showing the choice,
    /// which expands into a radio list that keeps exactly one entry selected. Shown only when
    /// more than one NeoBeat is linked.
    /// </summary>
    public class PreObservationNeoBeatSelector : ContentView
    {
        public PreObservationNeoBeatSelector()
        {
            this.SetBinding(IsVisibleProperty, nameof(PreObservationNeoBeatSelectorViewModel.HasBondedNeoBeats));
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is PreObservationNeoBeatSelectorViewModel viewModel)
            {
                Content = CreateContent(viewModel);
            }
        }

        private static View CreateContent(PreObservationNeoBeatSelectorViewModel viewModel)
        {
            var expander = new Label
            {
                Text = $"{viewModel.SelectedLabel} {viewModel.FirstDetectedLabel} \u203A",
                TextColor = StyleGuide.DarkGreyText
            };
            expander.SetBinding(IsVisibleProperty, nameof(PreObservationNeoBeatSelectorViewModel.ShowExpander));
            expander.GestureRecognizers.Add(new TapGestureRecognizer { Command = viewModel.ExpandNeoBeatsCommand });

            var group = new RadioButtonGroupView();
            group.SetBinding(IsVisibleProperty, nameof(PreObservationNeoBeatSelectorViewModel.ShowNeoBeatList));
            foreach (var neoBeat in viewModel.SelectableNeoBeats)
            {
                var radioButton = new RadioButton { Text = neoBeat.DisplayName, TextColor = StyleGuide.DarkGreyText, Color = StyleGuide.QUATELINGreen, IsChecked = neoBeat.Selected };
                // The view model keeps the choice: a click selects this entry alone, and a reset
                // of the view model shows again here.
                radioButton.Clicked += (sender, e) => viewModel.SelectableNeoBeats.ForEach(n => n.Selected = n == neoBeat);
                neoBeat.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(SelectableNeoBeat.Selected))
                    {
                        radioButton.IsChecked = neoBeat.Selected;
                    }
                };
                group.Children.Add(radioButton);
            }

            return new StackLayout { Children = { expander, group } };
        }
    }
}
