/*
 * Two centred icon buttons for the session, cancel as a clear icon in the deleted colour and end
 * as a check icon in the call-to-action colour. A tap or micro swipe on either one raises
 * CancelSessionClicked or EndSessionClicked. Icon size, spacing and margin all scale with
 * App.ScreenWidth.
 */
using System;

using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;


namespace Liveborn.Tabs.SessionRegistration
{
    public class BottomButtons : ContentView
    {
        public event EventHandler CancelSessionClicked;
        public event EventHandler EndSessionClicked;

        public BottomButtons()
        {
            Label cancelFontIcon = GetFontIcon(Icon.Clear);
            cancelFontIcon.TextColor = StyleGuide.DeletedColor;
            var cancelTapper = new MicroSwipeOrTapListener(cancelFontIcon, App.DisplayScreenWidth);
            // Both events are raised with null EventArgs, so subscribers must not rely on the
            // args.
            cancelTapper.MicroSwipeOrTapHasHappened += (sender, e) => CancelSessionClicked?.Invoke(this, null);

            Label endFontIcon = GetFontIcon(Icon.Check);
            endFontIcon.TextColor = StyleGuide.CallToAction;
            var endTapper = new MicroSwipeOrTapListener(endFontIcon, App.DisplayScreenWidth);
            endTapper.MicroSwipeOrTapHasHappened += (sender, e) => EndSessionClicked?.Invoke(this, null);

            // The bottom margin is 1/80 of the screen width and the icon spacing is 1/10; at a
            // width of 800 that gives 10 and 80.
            Margin = new Thickness(0, 0, 0, App.ScreenWidth / 80);
            StackLayout stackLayout = new StackLayout
            {
                Spacing = App.ScreenWidth / 10,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            stackLayout.Children.Add(cancelFontIcon);
            stackLayout.Children.Add(endFontIcon);

            Content = stackLayout;
        }

        private Label GetFontIcon(Icon icon)
        {
            Label font = new Label();
            // Scales the Large named size by ScreenWidth/500; a width of 1000 doubles it and a
            // width of 250 halves it.
            font.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * App.ScreenWidth / 500;
            font.VerticalOptions = LayoutOptions.Center;
            font.HorizontalOptions = LayoutOptions.Center;
            font.FontFamily = icon.FontName;
            font.VerticalTextAlignment = TextAlignment.Center;
            font.Text = icon.Symbol.ToString();

            return font;
        }

        void OnCancelClicked(object sender, EventArgs e)
        {
            CancelSessionClicked?.Invoke(this, null);
        }

        void OnEndClicked(object sender, EventArgs e)
        {
            EndSessionClicked?.Invoke(this, null);
        }
    }
}
