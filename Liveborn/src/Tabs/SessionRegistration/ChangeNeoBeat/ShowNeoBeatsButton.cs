/*
 * Overlays a count badge on a large grey NeoBeat icon in one grid. A tap or small swipe on that
 * grid becomes the Clicked event. The badge is public, and nothing here sets its count.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;
using Zalrevel.NeoBeat.Forms.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionRegistration.ChangeNeoBeat
{
    /// <summary>
    /// A NeoBeat icon with a badge counting the monitors in reach; a tap raises Clicked.
    /// </summary>
    public class ShowNeoBeatsButton : ContentView
    {
        public event EventHandler Clicked;

        public ShowNeoBeatsButton()
        {
            var icon = FrontPageTopPanel.GetFontIcon(Icon.NeoBeatIconWithHeart);
            icon.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            icon.TextColor = StyleGuide.GreyButtonBackground;

            var fontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
            // The badge is sized from the micro font and sits at the grid's top end corner. It is
            // input-transparent, so touches on it reach the grid's listener.
            NeoBeatCountBadge = new Badge(fontSize * 1.6, fontSize)
            {
                BoxColor = StyleGuide.QUATELINGreen,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start
            };

            var grid = new Grid();
            grid.Children.Add(icon);
            grid.Children.Add(NeoBeatCountBadge);
            // Clicked is raised with this view as sender, not the grid.
            new MicroSwipeOrTapListener(grid, App.DisplayScreenWidth)
                .MicroSwipeOrTapHasHappened += (sender, e) => Clicked?.Invoke(this, EventArgs.Empty);
            Content = grid;
        }

        public Badge NeoBeatCountBadge { get; }
    }
}
