/*
 * Shows a row of two flag images, English and French, and changes the app language when the user
 * taps or micro-swipes a flag. Each FlagLayout compares its language with LocalizationProvider's
 * current one when it is built. The current flag gets a grey outer frame and no gesture; the other
 * flag gets a listener that calls LocalizationProvider.SetLanguage. The selection and highlight
 * are computed only in the constructor.
 */
using Liveborn.Localization;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;

namespace Liveborn.Tabs.Settings
{
    public class LanguageSwitcher : ContentView
    {
        public LanguageSwitcher()
        {
            var english = new FlagLayout(Language.English);
            var french = new FlagLayout(Language.French);

            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = App.IsPhone ? 3 : 30,
                Children = { english, french }
            };
        }
    }

    class FlagLayout : ContentView
    {

        public FlagLayout(Language language)
        {
            
            var isSelected = LocalizationProvider.GetLanguage() == language;

            // The resource name is the "Liveborn.Images.Flags." prefix followed by the value
            // GetFlag returns, looked up in the assembly that contains FlagLayout.
            var imgSource = ImageSource.FromResource("Liveborn.Images.Flags." + LocalizationProvider.GetFlag(language), typeof(FlagLayout));

            var flagImage = new Image { Source = imgSource, HeightRequest = App.IsPhone ? 30 : 50 };

            // The selected language gets no listener, so tapping its flag does nothing.
            if (!isSelected)
            {
                var swipeGesture = new MicroSwipeOrTapListener(flagImage, App.DisplayScreenWidth);

                swipeGesture.MicroSwipeOrTapHasHappened += (sender, args) =>
                {
                    LocalizationProvider.SetLanguage(language);
                };
            }

            var innerframe = new Frame
            {
                Content = flagImage,
                Padding = App.IsPhone ? 2 : 6,
                HasShadow = false,
                BackgroundColor = Color.White
            };

            // Two nested frames with different padding give the flag a white inner border; only
            // the outer frame's colour marks the selection.
            var frame = new Frame { Content = innerframe, Padding = App.IsPhone ? 4 : 10, HasShadow = false, BackgroundColor = isSelected ? StyleGuide.GreyButtonBackground : Color.White };

            Content = frame;
        }
    }
}
