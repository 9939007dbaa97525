using Xamarin.Forms;

namespace Liveborn.Views
{
    /// <summary>
    /// The base of every page. While App.DebugRainbow is on, each layout of the page gets its own
    /// background colour when the page appears, which shows where the layouts lie.
    /// </summary>
    public class BaseContentPage : ContentPage
    {
        private static readonly Color[] RainbowColors =
        {
            Color.Red, Color.Orange, Color.Yellow, Color.Green, Color.Blue, Color.Indigo, Color.Violet
        };

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (App.DebugRainbow && Content != null)
            {
                ColourLayouts(Content, 0);
            }
        }

        private static void ColourLayouts(Element element, int depth)
        {
            if (element is Layout layout)
            {
                layout.BackgroundColor = RainbowColors[depth % RainbowColors.Length].MultiplyAlpha(0.4);
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                ColourLayouts(child, depth + 1);
            }
        }
    }
}
