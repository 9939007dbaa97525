/*
 * Builds a card-style dialog in which the title, HTML message, image, progress bar, remaining-time
 * text and both buttons take their content, visibility and actions from the view model passed in.
 * The constructor sets that view model as the binding context, creates each control with its
 * bindings, then stacks them top to bottom: text, image, progress, divider, buttons. Sizes,
 * margins, alignment and colours switch between phone and larger screens and between iOS and other
 * platforms.
 */
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Xamarin.Forms;
namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer
{
    public class FileTransferPopup : Frame
    {
        /// <summary>
        /// Held in a public field, like the progress bar property below, so code holding the popup
        /// can reach these two views; the labels and buttons stay local to the constructor.
        /// </summary>
        public Image Image;
        public Zalrevel.NeoBeat.Forms.Views.ProgressBar ProgressBar { get; set; }
        public FileTransferPopup(FileTransferPopupViewModel viewModel)
        {
            // Every SetBinding below uses a string path resolved against this view model at
            // runtime, so a renamed or misspelled property leaves its control at the default value
            // instead of failing at build time.
            BindingContext = viewModel;
            // Width is a fraction of the screen width; for example, a 400-unit phone screen gives
            // 360, and a 1000-unit tablet screen gives 600.
            WidthRequest = App.DisplayScreenWidth * (Device.Idiom == TargetIdiom.Phone ? 0.90 : 0.6);
            Padding = 0;
            HorizontalOptions = LayoutOptions.CenterAndExpand;
            VerticalOptions = LayoutOptions.CenterAndExpand;
            CornerRadius = Device.RuntimePlatform == "iOS" ? 10 : 0;

            var titleLabel = new Label
            {
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold,
                FontSize = 16,
                Margin = App.IsPhone ? 8 : 16,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = Device.RuntimePlatform == "iOS" ? TextAlignment.Center : TextAlignment.Start
            };
            titleLabel.SetBinding(Label.TextProperty, "TitleText");
            var messageLabel = new Label
            {
                TextColor = Color.Black,
                FontSize = 16,
                TextType = TextType.Html,
                Margin = App.IsPhone ? new Thickness(8, 0, 8, 8) : new Thickness(16, 0, 16, 16),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = Device.RuntimePlatform == "iOS" ? TextAlignment.Center : TextAlignment.Start,
            };
            // With TextType.Html the bound MessageText is rendered as HTML, so markup in the
            // message shows as formatting rather than literal text.
            messageLabel.SetBinding(Label.TextProperty, "MessageText");
            Image = new Image
            {
                HeightRequest = 80,
                HorizontalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit
            };
            Image.SetBinding(Image.SourceProperty, "Source");
            // IsVisibleProperty is the inherited VisualElement property, so the same static works
            // for the Image, the bar and the buttons, not only for this Frame.
            Image.SetBinding(IsVisibleProperty, "ImageIsVisible");

            ProgressBar = new Zalrevel.NeoBeat.Forms.Views.ProgressBar
            {
                HeightRequest = 40,
                Margin = App.IsPhone ? new Thickness(8, 8, 8, 0) : new Thickness(16, 16, 16, 0),
                ProgressColor = StyleGuideBase.NeoBeatBlue,
                ProgressBackgroundColor = StyleGuideBase.LighterGray
            };
            ProgressBar.SetBinding(IsVisibleProperty, "ProgressBarVisible");
            var timeRemainingLabel = new Label
            {
                TextColor = Color.Black,
                FontSize = 16,
                Margin = App.IsPhone ? new Thickness(8, 0) : new Thickness(16, 0),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = Device.RuntimePlatform == "iOS" ? TextAlignment.Center : TextAlignment.Start
            };
            // Bound to the same flag as the progress bar, so the bar and its remaining-time text
            // always appear and disappear together.
            timeRemainingLabel.SetBinding(IsVisibleProperty, "ProgressBarVisible");
            timeRemainingLabel.SetBinding(Label.TextProperty, "TimeRemainingFormatted");

            // On iOS this is a one-unit separator above the buttons; elsewhere its zero height
            // makes it take no space.
            var lineView = new BoxView { HorizontalOptions = LayoutOptions.Fill, HeightRequest = Device.RuntimePlatform == "iOS" ? 1 : 0, BackgroundColor = StyleGuideBase.LightGray };
            // On iOS both buttons fill and share the row equally; elsewhere this one is pushed to
            // the end of the row.
            var rightButton = new Button
            {
                BackgroundColor = Color.White,
                TextColor = Device.RuntimePlatform == "iOS" ? Color.FromHex("#5fc9f8") : Color.Black,
                BorderColor = Color.White,
                HorizontalOptions = Device.RuntimePlatform == "iOS" ? LayoutOptions.FillAndExpand : LayoutOptions.EndAndExpand
            };
            rightButton.SetBinding(Button.TextProperty, "RightButtonText");
            rightButton.SetBinding(Button.CommandProperty, "RightButtonCommand");
            rightButton.SetBinding(IsEnabledProperty, "RightButtonEnabled");
            var leftButton = new Button
            {
                BackgroundColor = Color.White,
                TextColor = Device.RuntimePlatform == "iOS" ? Color.FromHex("#5fc9f8") : Color.Black,
                BorderColor = Color.White,
                HorizontalOptions = Device.RuntimePlatform == "iOS" ? LayoutOptions.FillAndExpand : LayoutOptions.StartAndExpand,
            };
            leftButton.SetBinding(Button.TextProperty, "LeftButtonText");
            leftButton.SetBinding(Button.CommandProperty, "LeftButtonCommand");
            leftButton.SetBinding(IsEnabledProperty, "LeftButtonEnabled");
            // Only the left button has a visibility binding, so hiding it leaves a single-button
            // dialog with the right button always shown.
            leftButton.SetBinding(IsVisibleProperty, "LeftButtonVisible");
            // Left is added first so it sits at the start of the horizontal row.
            var buttonsLayout = new StackLayout { HorizontalOptions = LayoutOptions.Fill, Orientation = StackOrientation.Horizontal };
            buttonsLayout.Children.Add(leftButton);
            buttonsLayout.Children.Add(rightButton);

            var contentStackLayout = new StackLayout();
            contentStackLayout.Children.Add(titleLabel);
            contentStackLayout.Children.Add(messageLabel);
            contentStackLayout.Children.Add(Image);
            contentStackLayout.Children.Add(ProgressBar);
            contentStackLayout.Children.Add(timeRemainingLabel);
            contentStackLayout.Children.Add(lineView);
            contentStackLayout.Children.Add(buttonsLayout);
            Content = contentStackLayout;
        }
    }
}
