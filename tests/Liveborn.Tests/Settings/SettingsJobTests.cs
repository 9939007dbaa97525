/*
 * Opens the settings page through the bottom menu of a started app and works it as a user would,
 * by tapping views and setting Entry text and switches on the main looper. The helpers find each
 * settings section by its view type. The tests then check three things: what the controls show
 * after a refused value, what a fresh LivebornSettings reads back, and what other pages do with
 * the stored values. Shared state changed along the way, such as the language and debug colouring,
 * is put back in finally blocks because all tests in the collection run in one process.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Liveborn.Droid;
using Liveborn.Localization;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionHistory;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tabs.Settings;
using Liveborn.Tests.History;
using Liveborn.Tests.Start;
using Liveborn.Views;
using Xamarin.Forms;
using Xunit;

namespace Liveborn.Tests.Settings
{
    /// <summary>
    /// The settings jobs S1, S2 and S5 from the app's start, acted on as a user would; a new
    /// LivebornSettings over the same HOME stands for a restart.
    /// </summary>
    [Collection("Start")]
    public class SettingsJobTests
    {
        /// <summary>
        /// The settings item is the tappable view in grid column 2 of the bottom menu; the lookup
        /// is retried until that view can be found.
        /// </summary>
        private static SettingsPage OpenSettings(StartedApp app)
        {
            var home = app.WaitForPage<SessionRegistrationPage>();
            View item = null;
            StartedApp.WaitUntil(() => (item = home.Descendants().OfType<BottomMenu>().SelectMany(m => m.Descendants()).OfType<View>()
                .FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Grid.GetColumn(v) == 2)) != null);
            StartedApp.Tap(item);
            return app.WaitForPage<SettingsPage>();
        }

        /// <summary>
        /// Single makes the test fail if the page holds no section of that type or more than one.
        /// </summary>
        private static T Section<T>(Page page) where T : View => page.Descendants().OfType<T>().Single();

        /// <summary>
        /// Sets the text on the main looper, as typing would, so the entry's own handling of the
        /// new value runs.
        /// </summary>
        private static void Type(Entry entry, string text) => Looper.MainLooper.Send(() => entry.Text = text);

        /// <summary>
        /// The index picks a switch by its order among the section's descendants, 0 being the
        /// first.
        /// </summary>
        private static void Toggle(Element section, bool on, int index = 0) =>
            Looper.MainLooper.Send(() => section.Descendants().OfType<CustomSwitch>().ElementAt(index).IsToggled = on);

        [Fact]
        public void S1_TheFrenchFlagRelocalisesSettingsAndHomeAndTheChoiceIsKept()
        {
            using (var app = new StartedApp())
            {
                var page = OpenSettings(app);
                // Read before the switch, so the test can show below that the resource text
                // changes.
                var englishTitle = AppResources.SettingsUserStatusTitle;
                try
                {
                    // The French flag is the second image in the language switcher.
                    var french = Section<LanguageSwitcher>(page).Descendants().OfType<Image>().ElementAt(1);
                    // Reading one byte checks that the flag's image stream holds data.
                    using (var flag = ((StreamImageSource)french.Source).Stream(System.Threading.CancellationToken.None).Result)
                        Assert.True(flag.ReadByte() >= 0);
                    StartedApp.Tap(french);
                    // The tap acts on the main looper, so the test waits for the setting instead
                    // of reading it at once.
                    StartedApp.WaitUntil(() => App.Settings.Language == Language.French);
                    Assert.NotEqual(englishTitle, AppResources.SettingsUserStatusTitle);
                    // The open settings page must relabel itself, not only the resources change.
                    StartedApp.WaitUntil(() => page.Descendants().OfType<Label>().Any(l => l.Text == AppResources.SettingsUserStatusTitle));
                    // Home is the tappable menu view in grid column 0.
                    var home = page.Descendants().OfType<BottomMenu>().Single().Descendants().OfType<View>()
                        .First(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Grid.GetColumn(v) == 0);
                    StartedApp.Tap(home);
                    var registration = app.WaitForPage<SessionRegistrationPage>();
                    // Read while French is set, so the home checks here and after the restart look
                    // for the French menu text.
                    var menuSettings = AppResources.MenuSettings;
                    StartedApp.WaitUntil(() => registration.Descendants().OfType<Label>().Any(l => l.Text == menuSettings));

                    // With the resource culture cleared, the restarted activity has to bring
                    // French back from the stored setting to pass the check below.
                    AppResources.Culture = null;
                    // A new MainActivity driven through create, start and resume stands for a
                    // restart of the app.
                    var restarted = new MainActivity { Intent = new Intent("android.intent.action.MAIN") };
                    var instrumentation = new Instrumentation();
                    instrumentation.CallActivityOnCreate(restarted, null);
                    instrumentation.CallActivityOnStart(restarted);
                    instrumentation.CallActivityOnResume(restarted);
                    StartedApp.WaitUntil(() => restarted.ShownPage is SessionRegistrationPage restartedHome
                        && restartedHome.Descendants().OfType<Label>().Any(l => l.Text == menuSettings));
                }
                finally
                {
                    // Puts English back for the tests that follow in the same process, even if an
                    // assertion failed.
                    LocalizationProvider.SetLanguage(Language.English);
                }
            }
        }

        [Fact]
        public void S2_EachSettingKeepsWhatItAcceptsRefusesTheRestSurvivesARestartAndIsUsed()
        {
            using (var app = new StartedApp())
            {
                var page = OpenSettings(app);
                var duration = Section<DurationReminderIntervalPicker>(page);
                Toggle(duration, true);
                var minutes = duration.Descendants().OfType<Entry>().Single();
                // 15 is kept; the 0 typed next is refused and the entry goes back to 15.
                Type(minutes, "15");
                Type(minutes, "0");
                Assert.Equal("15", minutes.Text);

                var breathing = Section<BreathingAssessmentSettings>(page);
                Toggle(breathing, true);
                var seconds = breathing.Descendants().OfType<Entry>().Single();
                Type(seconds, "45");
                // A value that is not a number is refused, so the reread below still finds 45.
                Type(seconds, "x");

                var raw = Section<RawDataTransferSection>(page);
                // The second switch is turned on before the first; the two entries then hold the
                // Moyo and NeoBeat time deviations, as the reread values show.
                Toggle(raw, true, 1);
                Toggle(raw, true, 0);
                var offsets = raw.Descendants().OfType<Entry>().ToList();
                Type(offsets[0], "20");
                Type(offsets[1], "90");

                Toggle(Section<SimplifiedRegistrationSection>(page), true);
                Toggle(Section<DebriefSection>(page), true);
                var retention = Section<RetentionDaysSection>(page).Descendants().OfType<Entry>().Single();
                Type(retention, "7");
                // A negative day count is refused and 7 stays.
                Type(retention, "-3");
                Assert.Equal("7", retention.Text);

                var restarted = new LivebornSettings();
                // Each accepted value is read back, and none of the refused ones.
                Assert.Equal((true, 15, true, 45, true, true, 20, 90, true, true, 7),
                    (restarted.SessionDurationReminderEnabled, restarted.SessionDurationReminderAfterMinutes,
                     restarted.BreathingAssessmentReminderEnabled, restarted.BreathingAssessmentDurationSeconds,
                     restarted.TransferRawDataMoyo, restarted.TransferRawDataNeoBeat, restarted.MoyoMaxTimeDeviationMinutes,
                     restarted.NeoBeatMaxTimeDeviationSeconds, restarted.SimplifiedRegistrationPage, restarted.DebriefEnabled,
                     restarted.DataRetentionDays));

                // A new session now comes up in simple mode, the effect of the simplified
                // registration switch turned on above.
                Assert.True(new Session().SimpleMode);
                // The GUID makes the id unique, so the history row found below belongs to this
                // session, which carries a NeoBeat serial number.
                var session = HistoryJobTests.Save(DateTime.UtcNow.AddHours(-1), TimeSpan.FromMinutes(2), "S2" + Guid.NewGuid().ToString("N"),
                    fill: s => s.NeoBeatSerialNo = "NB000001");
                var history = HistoryJobTests.OpenHistory(app);
                SessionHistoryListViewCellViewModel row = null;
                // The list's items are read again until the row for the saved session appears.
                StartedApp.WaitUntil(() => (row = (history.Descendants().OfType<ListView>().Single().ItemsSource as System.Collections.Generic.IEnumerable<SessionHistoryListViewCellViewModel>)?
                    .FirstOrDefault(r => r.CaseId == session.NewbornId)) != null);
                // With NeoBeat raw-data transfer on, the row shows the red NeoBeat status image.
                Assert.Same(SessionHistoryListViewImages.NeoBeatRed, row.NeoBeatEpisodeStatusImageSource);
            }
        }

        [Fact]
        public void S5_VersionLineAndNineTapsOpenTheDebugPageWhoseToolsActOnTheDatabase()
        {
            using (var app = new StartedApp())
            {
                var page = OpenSettings(app);
                var header = Section<SettingsHeader>(page);
                // The version line joins the localised label, the app's version string and its
                // build in parentheses.
                Assert.Contains(header.Descendants().OfType<Label>(), l => l.Text == $"{AppResources.SettingsUserStatusVersion} {Xamarin.Essentials.AppInfo.VersionString} ({Xamarin.Essentials.AppInfo.BuildString})");
                // The title is the first stack layout in the header that has a gesture recognizer.
                var title = header.Descendants().OfType<StackLayout>().First(s => s.GestureRecognizers.Any());
                for (var i = 0; i < 8; i++)
                {
                    StartedApp.Tap(title);
                }
                // Eight taps are not enough, and settings is still shown.
                Assert.IsType<SettingsPage>(app.Activity.ShownPage);
                // The ninth tap opens the debug page.
                StartedApp.Tap(title);
                var debug = app.WaitForPage<Tabs.Settings.DebugPage.DebugPage>();

                // Before debug mode is on, the button that inserts test sessions is not shown: its
                // parent is hidden or is not a visual element.
                Assert.False(debug.Descendants().OfType<Button>().Single(b => b.Text == "Insert 20 sessions").Parent is VisualElement history && history.IsVisible);
                try
                {
                    Toggle(debug, true, 0);
                    Toggle(debug, true, 1);
                    // The first two debug switches turn on debug mode, and a fresh settings object
                    // reads it as stored.
                    Assert.True(new LivebornSettings().IsInDebugMode);
                    Looper.MainLooper.Send(() => debug.Navigation.PopAsync(false));
                    // Back on settings after the two switches, the page's content background is
                    // red at 0.4 alpha.
                    StartedApp.WaitUntil(() => app.Activity.ShownPage == page && ((Layout)page.Content).BackgroundColor == Color.Red.MultiplyAlpha(0.4));
                    // In debug mode, a single tap on the title reopens the debug page.
                    StartedApp.Tap(title);
                    debug = app.WaitForPage<Tabs.Settings.DebugPage.DebugPage>();
                }
                finally
                {
                    // Turns App.DebugRainbow back off for the later tests in the process.
                    App.DebugRainbow = false;
                }

                // A session stored as already uploaded, for the debug tool to act on.
                var uploaded = HistoryJobTests.Save(DateTime.UtcNow.AddHours(-2), TimeSpan.FromMinutes(2), "S5" + Guid.NewGuid().ToString("N"), uploaded: true);
                var mark = debug.Descendants().OfType<Button>().Single(b => b.Text == "Mark observations not uploaded");
                // The click goes through the button controller on the main looper, as a real tap
                // would.
                Looper.MainLooper.Send(() => ((IButtonController)mark).SendClicked());
                // The database is polled until the session's stored upload flag turns false.
                HistoryJobTests.Poll(() => !SessionDatabaseProvider.Database.GetSessionAsync(uploaded.Id.ToString()).Result.IsUploaded);
            }
        }
    }
}
