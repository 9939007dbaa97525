/*
 * Builds a developer page whose switches and buttons are bound by name to a DebugPageViewModel, so
 * settings and actions live in the view model and the page keeps no state of its own. The
 * constructor sets the binding context first and then builds one scrolling column from two
 * helpers: GetSwitch for two-way bool settings and GetButton for commands. The history buttons
 * share their own stack, so one visibility binding hides both.
 */
using Liveborn.Views;
using Zalrevel.NeoBeat.Forms.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings.DebugPage
{
    /// <summary>
    /// Hidden developer page opened from the settings title: debug mode, rainbow layouts and tools
    /// that reset upload flags. The history tools show only when the view model allows them.
    /// </summary>
    public class DebugPage : BaseContentPage
    {
        public DebugPage()
        {
            Title = "Debug";
            // Set before the views are built, because the bindings below give only member names
            // and take this view model as their source once the views join the page.
            BindingContext = new DebugPageViewModel();

            var historySection = new StackLayout
            {
                Children =
                {
                    GetButton("Insert 20 sessions", nameof(DebugPageViewModel.Insert20SessionsCommand)),
                    GetButton("Clear session history", nameof(DebugPageViewModel.ClearSessionHistoryCommand))
                }
            };
            // Hides both history buttons together when the view model's flag is false; the other
            // buttons stay visible.
            historySection.SetBinding(IsVisibleProperty, nameof(DebugPageViewModel.ShowHistoryListManipulationSection));

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = 16,
                    Spacing = 16,
                    Children =
                    {
                        GetSwitch("Debug mode", nameof(DebugPageViewModel.IsInDebugMode)),
                        GetSwitch("Rainbow layouts", nameof(DebugPageViewModel.DebugRainbow)),
                        historySection,
                        GetButton("Mark observations not uploaded", nameof(DebugPageViewModel.MarkObservationNotUploaded)),
                        GetButton("Mark NeoBeat episodes not uploaded", nameof(DebugPageViewModel.MarkNeoBeatNotUploaded)),
                        GetButton("Mark Moyo episodes not uploaded", nameof(DebugPageViewModel.MarkMoyoNotUploaded))
                    }
                }
            };
        }

        private static View GetSwitch(string text, string path)
        {
            var switchButton = new CustomSwitch
            {
                TintColor = StyleGuide.QUATELINGreen,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            // Two-way, so flipping the switch writes the bool back to the view model as well as
            // showing its current value.
            switchButton.SetBinding(Switch.IsToggledProperty, path, BindingMode.TwoWay);
            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { new NeoLabel(App.IsPhone) { Text = text, VerticalOptions = LayoutOptions.Center }, switchButton }
            };
        }

        private static Button GetButton(string text, string commandPath)
        {
            var button = new Button { Text = text, TextColor = Color.White, BackgroundColor = StyleGuide.QUATELINGreen };
            // The path is a nameof string, so removing or renaming the view model member breaks
            // the build instead of leaving a button with no command.
            button.SetBinding(Button.CommandProperty, commandPath);
            return button;
        }
    }
}
