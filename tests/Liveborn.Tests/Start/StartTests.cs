/*
 * Starts the app and checks its first screens: the registration page under the start overlay,
 * bottom-menu navigation, a session started by launch extras, and the Bluetooth prompt. The tests
 * wait on the shown page, tap views found by type and grid column, and answer dialogs by their
 * button text. TapMenu does the menu taps and checks that each move leaves one page on the
 * navigation stack. The collection definition and the assembly attribute keep tests that start the
 * app from running at the same time.
 */
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Liveborn.Localization;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionHistory;
using Liveborn.Tabs.SessionHistory.SessionViewer;
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.Moyo;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tabs.SessionRegistration.BeforeStart;
using Liveborn.Tabs.Settings;
using Xamarin.Forms;
using Xunit;
using Zalrevel.NeoBeat.Forms.Util;

// The tests share process-wide state (Forms, DependencyService, the stand-ins' environment variables).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Liveborn.Tests.Start
{
    /// <summary>
    /// Each test starts the app; they share the process-wide Forms state, so they run one at a time.
    /// </summary>
    [CollectionDefinition("Start", DisableParallelization = true)]
    public class StartCollection
    {
    }

    [Collection("Start")]
    public class StartTests
    {
        [Fact]
        public void OnCreateShowsTheRegistrationPageUnderTheStartOverlayWithTheBottomMenu()
        {
            using (var app = new StartedApp())
            {
                var page = app.WaitForPage<SessionRegistrationPage>();
                // Before any session starts, the start overlay button is visible and the bottom
                // menu is present.
                StartedApp.WaitUntil(() => page.Descendants().OfType<ModalStartButton>().Single().IsVisible
                    && page.Descendants().OfType<BottomMenu>().Any());
                // The registration page is the root of the app's navigation page.
                Assert.Same(page, ((NavigationPage)Application.Current.MainPage).RootPage);
            }
        }

        [Fact]
        public void BottomMenuTapsMoveBetweenHomeHistoryAndSettingsEachAloneOnTheStack()
        {
            using (var app = new StartedApp())
            {
                Page page = app.WaitForPage<SessionRegistrationPage>();
                // History, then settings, home and settings again; after each move the stack must
                // hold one page.
                page = TapMenu(app, page, 1, typeof(SessionHistoryPage));
                page = TapMenu(app, page, 2, typeof(SettingsPage));
                page = TapMenu(app, page, 0, typeof(SessionRegistrationPage));
                TapMenu(app, page, 2, typeof(SettingsPage));
            }
        }

        [Fact]
        public async Task LaunchExtrasStartASessionThatCarriesThemIntoTheViewer()
        {
            // The launch extras ask for a session to start at once, with study, observer and Moyo
            // details.
            using (var app = new StartedApp(("START_SESSION", true), ("STUDY_ID_KEY", "S-17"), ("OBSERVER_ID_KEY", "OBS-4"),
                ("MOYO_SN_KEY", "MY123456"), ("MOYO_START_TIME_KEY", "20261214_103000")))
            {
                var page = app.WaitForPage<SessionRegistrationPage>();
                // With START_SESSION set, the start overlay hides without a tap because the
                // session is already running.
                StartedApp.WaitUntil(() => !page.Descendants().OfType<ModalStartButton>().Single().IsVisible);
                // The viewer shows its Moyo lines while Moyo raw-data transfer is on.
                App.Settings.TransferRawDataMoyo = true;

                // The end button is the last tappable label in the bottom buttons.
                var end = page.Descendants().OfType<BottomButtons>().Single().Descendants().OfType<Label>().Last(l => l.GestureRecognizers.Any());
                StartedApp.Tap(end);
                // Confirms ending the session, which opens the viewer.
                StartedApp.Answer(AppResources.Yes);

                var viewer = app.WaitForPage<SessionViewerPage>();
                MoyoSectionViewModel line = null;
                // Waits for the Moyo section to show exactly one line.
                StartedApp.WaitUntil(() => (line = viewer.Descendants().OfType<MoyoSection>().SingleOrDefault()?.MoyoViewModels.Single()) != null);
                Assert.Equal("MY123456", line.MoyoSerialNo);
                // The Moyo start-time extra is split into the line's date and time of day.
                Assert.Equal(new System.DateTime(2026, 12, 14), line.StartDate?.Date);
                Assert.Equal(new System.TimeSpan(10, 30, 0), line.StartTime);

                // The stored session, found by the line's session id, carries the study and
                // observer ids from the extras.
                var stored = await SessionDatabaseProvider.Database.GetSessionAsync(line.LivebornSessionId.ToString());
                Assert.Equal("S-17", stored.StudyId);
                Assert.Equal("OBS-4", stored.ObserverId);
            }
        }

        [Fact]
        public async Task BluetoothIsReportedOnOnlyWhenTheUserAllowsTheSystemPrompt()
        {
            using (var app = new StartedApp())
            {
                app.WaitForPage<SessionRegistrationPage>();
                var permissions = DependencyService.Get<IPermissionHelper>();
                // Bluetooth is switched off so that the check has to ask.
                BluetoothAdapter.DefaultAdapter.Disable();
                try
                {
                    var denied = permissions.CheckBluetoothEnabledAsync();
                    // OK answers the app's own dialog, then Deny answers the system prompt that
                    // follows.
                    StartedApp.Answer(AppResources.OK);
                    StartedApp.Answer("Deny");
                    Assert.False(await denied);
                    Assert.False(BluetoothAdapter.DefaultAdapter.IsEnabled);

                    var allowed = permissions.CheckBluetoothEnabledAsync();
                    StartedApp.Answer(AppResources.OK);
                    StartedApp.Answer("Allow");
                    Assert.True(await allowed);
                    // With Bluetooth now on, the check reports true with no prompt to answer.
                    Assert.True(await permissions.CheckBluetoothEnabledAsync());
                }
                finally
                {
                    // Turns Bluetooth back on for the tests that follow.
                    BluetoothAdapter.DefaultAdapter.Enable();
                }
            }
        }

        /// <summary>
        /// Taps the bottom menu item in this grid column and waits for its page, the only one on the stack.
        /// </summary>
        private static Page TapMenu(StartedApp app, Page from, int column, System.Type expected)
        {
            View item = null;
            // Retried until the menu item in that grid column can be found.
            StartedApp.WaitUntil(() => (item = from.Descendants().OfType<BottomMenu>().SelectMany(m => m.Descendants()).OfType<View>()
                .FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Grid.GetColumn(v) == column)) != null);
            StartedApp.Tap(item);
            // Waits for a shown page of the expected type that is not the page the tap came from.
            StartedApp.WaitUntil(() => expected.IsInstanceOfType(app.Activity.ShownPage) && app.Activity.ShownPage != from);
            Assert.Single(app.Activity.ShownPage.Navigation.NavigationStack);
            return app.Activity.ShownPage;
        }
    }
}
