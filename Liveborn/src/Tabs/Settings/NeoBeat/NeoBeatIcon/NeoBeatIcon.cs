/*
 * Draws a charger-state glyph as three font-icon labels stacked in the same grid cell, so a caller
 * changes the shown state by toggling IsVisible rather than replacing content. Only the on-charger
 * label starts visible. The other two use the off-charger glyph at two-thirds of the height.
 * IconHeight is kept so a parent layout can size and centre the view, as the view cell below does.
 */
using Zalrevel.NeoBeat.Forms;
using Liveborn.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings.NeoBeat.NeoBeatIcon
{
    public class NeoBeatIcon : ContentView
    {
        public Label NeoImage;
        public Label NeoOnChargerImage;
        public Label NeoMissingImage;

        public double IconHeight;

        public NeoBeatIcon( double iconHeight)
        {
            IconHeight = iconHeight;

            Grid grid = new Grid();
            NeoOnChargerImage = new Label() 
            {
                Text = Icon.NeoBeatOnCharger.Symbol.ToString(), FontFamily = Icon.NeoBeatOnCharger.FontName,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = iconHeight,
                IsVisible = true
            };

            grid.Children.Add(NeoOnChargerImage, 0, 0);
            NeoImage = new Label() 
            {
                Text = Icon.NeoBeatOffCharger.Symbol.ToString(), FontFamily = Icon.NeoBeatOffCharger.FontName,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = iconHeight * .66,
                IsVisible = false
            };
            grid.Children.Add(NeoImage, 0, 0);
            NeoMissingImage = new Label() 
            {
                Text = Icon.NeoBeatOffCharger.Symbol.ToString(), FontFamily = Icon.NeoBeatOffCharger.FontName,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = iconHeight * .66,
                IsVisible = false
            };
            grid.Children.Add(NeoMissingImage, 0, 0);

            Content = grid;
        }

        /// <summary>
        /// Phones get 50, other devices 90. The value is both the on-charger font size and
        /// IconHeight.
        /// </summary>
        public NeoBeatIcon() : this(App.IsPhone ? 50:90)
        {
            
        }
    }
}
