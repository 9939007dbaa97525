/*
 * Three-tab navigation bar (Home, History, Settings) placed at the bottom of a page. Each tab is
 * an icon glyph over a label; the tab for the current page is green and inert, while the others
 * react to a tap or small swipe by making a new page the only page on the navigation stack. A
 * badge overlaid on the History tab shows the count of not-uploaded sessions, bound to the shared
 * BottomMenuViewModel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;
using Liveborn.Tabs.SessionHistory;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tabs.Settings;
using Xamarin.Forms;
using Label = Xamarin.Forms.Label;

namespace Liveborn
{
    public class BottomMenu : ContentView
    {
        public enum MenuItem { Home, History, Settings }
        
        /// <summary>
        /// Tab glyphs use the Large named label size on every idiom, unlike the idiom-dependent
        /// sizes in ActivityDefinitions.
        /// </summary>
        private static readonly double IconSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)); 
        
        readonly MenuItem _currentMenuItem;

        /// <summary>
        /// The view model comes from DependencyService, so every menu instance binds to the same
        /// object and its count.
        /// </summary>
        public BottomMenu(MenuItem currentMenuItem)
        {
            var viewModel = DependencyService.Get<BottomMenuViewModel>();
            BindingContext = viewModel;
            VerticalOptions = LayoutOptions.End;
            _currentMenuItem = currentMenuItem;
            
            // Vertical padding scales with screen width; a 750-unit-wide screen gives 5 above and
            // below.
            var grid = new Grid { BackgroundColor = StyleGuide.BeigeBackground, Padding = new Thickness(0, App.ScreenWidth / 150) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto});
            grid.RowSpacing = 0;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star});
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star});
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star});
           
            var homeView = GetMenuItem(Icon.Start, Localization.AppResources.MenuHome, MenuItem.Home, () => GotoPageAsync(new SessionRegistrationPage()));
            var historyView = GetMenuItem(Icon.List, Localization.AppResources.MenuHistory, MenuItem.History, () => GotoPageAsync(new SessionHistoryPage()));
            var settingsView = GetMenuItem(Icon.Settings, Localization.AppResources.MenuSettings, MenuItem.Settings, () => GotoPageAsync(new SettingsPage()));
            
            var numberFontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            var badgeSize = numberFontSize * 1.6;

            // Badge shares the History cell and is centered, then pushed right by the icon size
            // plus half its own width so it sits beside the glyph. InputTransparent lets taps pass
            // through to the History tab underneath.
            var badge = new Badge(badgeSize, numberFontSize)
            {
                BoxColor = StyleGuide.DeletedColor,
                Text = " ",
                HorizontalOptions = LayoutOptions.Center,
                InputTransparent = true,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(IconSize + badgeSize/2f,0,0,0)
            };
            badge.SetBinding(Badge.TextProperty, nameof(BottomMenuViewModel.NumberOfNotUploadedSessionsText));
            badge.SetBinding(IsVisibleProperty, nameof(BottomMenuViewModel.NotUploadedSessionsExists));
            
            grid.Children.Add(homeView, 0, 0);
            grid.Children.Add(historyView, 1, 0);
            grid.Children.Add(badge, 1, 0);
            grid.Children.Add(settingsView, 2, 0);
                
            Content = grid;
        }
        
        /// <summary>
        /// Inserting the new page before the current root and then popping to root without
        /// animation makes the new page the root and drops every other page, so repeated tab
        /// switches do not grow the stack.
        /// </summary>
        private async Task GotoPageAsync(ContentPage page)
        {
            Navigation.InsertPageBefore(page, Navigation.NavigationStack.First());
            await Navigation.PopToRootAsync(false);
        }

        private View GetMenuItem(Icon icon, string text, MenuItem menuItem, Func<Task> clickAction)
        {
            var iconLabel = GetFontIcon(icon);

            var textLabel = new NeoLabel(App.IsPhone){
                Text = text,
                HorizontalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.None,
            };
            
            var stack = new StackLayout { HorizontalOptions = LayoutOptions.CenterAndExpand, Children = { iconLabel, textLabel } };

            // The Home icon is enlarged on every page.
            if (menuItem == MenuItem.Home) iconLabel.Scale = 1.3;
            
            // Only non-current tabs get a listener; the current tab stays green and does nothing
            // when touched. The returned task of clickAction is not awaited.
            if (_currentMenuItem == menuItem)
            {
                iconLabel.TextColor = StyleGuide.QUATELINGreen;
                textLabel.TextColor = StyleGuide.QUATELINGreen;
            }
            else
            {
                new MicroSwipeOrTapListener(stack, App.DisplayScreenWidth).MicroSwipeOrTapHasHappened += (sender, e) =>
                {
                    Log.Info("Going to " + text);
                    clickAction();
                };
                iconLabel.TextColor = StyleGuide.GreyButtonBackground;
                textLabel.TextColor = StyleGuide.GreyButtonBackground;
            }

            return stack;
        }

        private static Label GetFontIcon(Icon icon)
        {
            return new NeoLabel(App.IsPhone){
                FontSize = IconSize,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontFamily = icon.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                Text = icon.Symbol.ToString()
            };
        }
    }
}
