/*
 * Assembles the settings screen: a scrollable column holding the account header and framed option
 * sections, above a fixed bottom menu. InitUIComponents builds the whole tree. It runs from the
 * constructor and again on every language change, so each rebuild creates fresh views that read
 * the new localized strings. Tapping the NeoBeat section checks Bluetooth permission and state
 * before opening the NeoBeat list. Each appearance of the page refreshes that section's linked
 * devices.
 */
using Liveborn.Views;
using Xamarin.Forms;
using Liveborn.Localization;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using NavigationPage = Xamarin.Forms.NavigationPage;
using ScrollView = Xamarin.Forms.ScrollView;
using PlatformPage = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Debrief.Client;
using Zalrevel.BLE;
using Liveborn.Upload;

namespace Liveborn.Tabs.Settings
{
    public class SettingsPage : BaseContentPage
    {
        /// <summary>
        /// Replaced on every rebuild, so OnAppearing always refreshes the view currently on screen.
        /// </summary>
        private NeoBeatPageOption _neoBeatOptionView;

        public SettingsPage()
        {
            // Keeps content inside the iOS safe area. The navigation bar is hidden, so the page's
            // own bottom menu is the only navigation shown.
            On<iOS>().SetUseSafeArea(true);
            NavigationPage.SetHasNavigationBar(this, false);

            InitUIComponents();

            Title = AppResources.SettingsTitle;

            // The rebuild replaces Content wholesale, including a new SettingsHeader that looks up
            // the signed-in user again.
            LocalizationProvider.SubscribeToLanguageChange(sender =>
            {
                InitUIComponents();
            });
        }

        private void InitUIComponents()
        {
            var settingsLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = StyleGuide.BeigeBackground,
                Spacing = 16
            };

            var header = new SettingsHeader();
            settingsLayout.Children.Add(header);



            settingsLayout.Children.Add(new SectionContainer(AppResources.SettingsSelectLanguage, new LanguageSwitcher()));

            // Passing null as the title gives these sections no caption, only their own content.
            settingsLayout.Children.Add(new SectionContainer(null, new DurationReminderIntervalPicker()));

            settingsLayout.Children.Add(new SectionContainer(null, new BreathingAssessmentSettings()));

            _neoBeatOptionView = new NeoBeatPageOption();
            var neoBeatOption = new SectionContainer(null, _neoBeatOptionView);
            // The tap recognizer sits on the container, so a tap anywhere in the framed section
            // starts the NeoBeat flow.
            neoBeatOption.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(GoToNeoBeatPage) });
            _neoBeatOptionView.UpdateLinkedNeoBeats();
            settingsLayout.Children.Add(neoBeatOption);

            settingsLayout.Children.Add(new SectionContainer(AppResources.RawDataHeading, new RawDataTransferSection()));

            settingsLayout.Children.Add(new SectionContainer(AppResources.SimplifiedTitle, new SimplifiedRegistrationSection()));

            settingsLayout.Children.Add(new SectionContainer(AppResources.DebriefSettingsTitle, new DebriefSection()));

            settingsLayout.Children.Add(new SectionContainer(AppResources.RetentionDaysTitle, new RetentionDaysSection()));

            var grid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // The star row takes all the height left after the auto row sizes the bottom menu. The
            // menu stays pinned while only the settings scroll.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var settingsScroll = new ScrollView
            {
                Margin = 0,
                Padding = 0,
                Orientation = ScrollOrientation.Vertical,
                Content = settingsLayout
            };
            grid.Children.Add(settingsScroll, 0, 0);

            var bottomMenu = new BottomMenu(BottomMenu.MenuItem.Settings);
            grid.Children.Add(bottomMenu, 0, 1);

            Content = grid;
        }
        private void GoToNeoBeatPage()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var permissionHelper = DependencyService.Get<IPermissionHelper>();
                // If either check fails, the tap ends silently with no navigation.
                var havePermission = await permissionHelper.CheckForBluetoothPermissionAsync();
                if (!havePermission)
                {
                    return;
                }

                var checkBluetoothEnabled = await permissionHelper.CheckBluetoothEnabledAsync();
                if (!checkBluetoothEnabled)
                {
                    return;
                }

                try
                {
                    // A failed push is logged here, since this runs inside a main-thread callback
                    // that nothing awaits.
                    await Navigation.PushAsync(new NeoBeat.NeoBeatsPage());
                }
                catch (System.Exception ex)
                {
                    Log.Error($"Exception error: {ex.Message}", ex, "NVG07");
                }
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on each appearance, including a return from the NeoBeat page, so linking
            // changes made there show here.
            _neoBeatOptionView.UpdateLinkedNeoBeats();
        }
    }
}
