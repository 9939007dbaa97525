/*
 * Runs the registration jobs through the app's home page as a user would, with monitors described
 * as JSON files in a temporary folder of the test's own. Each test links monitors by writing
 * BondedNeoBeats into settings, starts a session by tapping the green start control, and records
 * activities by tapping or swiping their buttons. It then ends or cancels through the bottom
 * buttons and reads the newest saved session from the database. Tests that link monitors empty
 * BondedNeoBeats again before the app is disposed. Helpers find controls by type, colour, grid
 * column or label text, and answer the location prompt on each poll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.OS;
using Liveborn.Debrief;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionHistory.SessionViewer;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tabs.SessionRegistration.BeforeStart;
using Liveborn.Tabs.SessionRegistration.ChangeNeoBeat;
using Liveborn.Tests.Start;
using Xamarin.Forms;
using Xunit;
using AppResources = Liveborn.Localization.AppResources;

namespace Liveborn.Tests.Registration
{
    /// <summary>
    /// The registration jobs R1-R9 from the app's start, as a user does them, with NeoBeats
    /// described to the monitor stand-in.
    /// </summary>
    [Collection("Start")]
    public class RegistrationJobTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each test instance its own monitor folder; Dispose clears the
        /// variable first and then deletes the folder.
        /// </summary>
        private readonly string _monitors = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "monitors-" + Guid.NewGuid())).FullName;

        public RegistrationJobTests()
        {
            Environment.SetEnvironmentVariable("NEOBEAT_STANDIN_DIR", _monitors);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NEOBEAT_STANDIN_DIR", null);
            Directory.Delete(_monitors, true);
        }

        /// <summary>
        /// A NeoBeat in this mode (Normal: on a patient), streaming these heart rates in turn with good signal, one a second.
        /// </summary>
        private void Monitor(string serial, int rssi, string mode, params int[] heartRates)
        {
            // Each heart rate becomes one sample with SignalQuality 2, so rates 101, 102 and 103
            // give three samples.
            var samples = string.Join(",", heartRates.Select(hr => $"{{\"HeartRate\":{hr},\"SignalQuality\":2}}"));
            File.WriteAllText(Path.Combine(_monitors, serial + ".json"),
                $"{{\"SerialNumber\":\"{serial}\",\"Mode\":\"{mode}\",\"Rssi\":{rssi},\"Firmware\":\"1.2.7.0\",\"LiveStreaming\":true," +
                $"\"SignalQuality\":\"Good\",\"HeartRateSamples\":[{samples}]}}");
        }

        /// <summary>
        /// Links the NeoBeats and opens Home anew through the bottom menu, as after linking them in Settings.
        /// </summary>
        private static SessionRegistrationPage LinkAndReopenHome(StartedApp app, params string[] serials)
        {
            // Every serial is bonded at the current time. Going to history (column 1) and back
            // (column 0) makes Home build anew with these links.
            App.Settings.BondedNeoBeats = serials.ToDictionary(s => s, s => DateTime.Now.Ticks);
            TapMenu(app.WaitForPage<SessionRegistrationPage>(), 1);
            TapMenu(app.WaitForPage<Tabs.SessionHistory.SessionHistoryPage>(), 0);
            return app.WaitForPage<SessionRegistrationPage>();
        }

        private static void TapMenu(Page page, int column)
        {
            View item = null;
            // Bottom-menu entries are told apart only by their grid column; the wait covers a menu
            // not yet built.
            StartedApp.WaitUntil(() => (item = page.Descendants().OfType<BottomMenu>().SelectMany(m => m.Descendants()).OfType<View>()
                .FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Grid.GetColumn(v) == column)) != null);
            StartedApp.Tap(item);
        }

        private static void TapStart(Page page) =>
            StartedApp.Tap(page.Descendants().OfType<StackLayout>().First(s => s.BackgroundColor == StyleGuide.QUATELINGreen && s.GestureRecognizers.Any()));

        private static void TapBottomButton(Page page, bool end)
        {
            // Among the tappable labels, the first is used for cancelling and the last for ending.
            // Either way the confirmation is answered Yes.
            var icons = page.Descendants().OfType<BottomButtons>().Single().Descendants().OfType<Label>().Where(l => l.GestureRecognizers.Any());
            StartedApp.Tap(end ? icons.Last() : icons.First());
            StartedApp.Answer(AppResources.Yes);
        }

        /// <summary>
        /// The tappable part of the activity button that shows this activity's name.
        /// </summary>
        private static View ActivityButton(Page page, ActivityType type)
        {
            var name = ActivityDefinitions.GetActivityTypeName(type);
            // Matches a tappable view that contains the activity's name label and is either a
            // child of an ActivityTimeSpanButton or a Frame inside a Grid.
            return page.Descendants().OfType<View>().First(v => (v.Parent is ActivityTimeSpanButton || v.Parent is Grid && v is Frame)
                && v.Descendants().OfType<Label>().Any(l => l.Text == name) && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
        }

        private static void SwipeLeft(View view) => Looper.MainLooper.Send(() =>
        {
            foreach (var pan in view.GestureRecognizers.OfType<PanGestureRecognizer>().Cast<IPanGestureController>())
            {
                // A pan of -500 on x is a leftward swipe, sent to each pan recognizer on the view.
                // The later assertions show that a swiped activity is saved as deleted.
                pan.SendPanStarted(view, 1);
                pan.SendPan(view, -500, 0, 1);
                pan.SendPanCompleted(view, 1);
            }
        });

        /// <summary>
        /// Waits for the condition, allowing location access when the app asks for it.
        /// </summary>
        private static void WaitAllowing(Func<bool> condition) => StartedApp.WaitUntil(() =>
        {
            // On each poll, the newest prompt offering Allow is answered before the condition is
            // checked.
            Android.App.AlertDialog.Open.LastOrDefault(d => d.Choices.Contains("Allow"))?.Click("Allow");
            return condition();
        });

        private static SessionRegistrationViewModel ViewModel(Page page) => (SessionRegistrationViewModel)page.BindingContext;

        private static Models.Session Saved(StartedApp app)
        {
            app.WaitForPage<SessionViewerPage>();
            // The newest session by date is the one just saved; the wait for the viewer page comes
            // first, so it exists by then.
            return SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result.First().ToSession();
        }

        [Fact]
        public void R1R2R7R8_ALockedStartConnectsTheChosenNeoBeatWhoseHeartRatesAreShownAndSavedWithTheSession()
        {
            // NB000001 has the stronger signal, but the test picks NB000002 by hand, so the choice
            // rather than the signal must decide.
            Monitor("NB000001", -50, "Normal", 101, 102, 103);
            Monitor("NB000002", -80, "Normal", 121, 122, 123);
            using (var app = new StartedApp())
            {
                var page = LinkAndReopenHome(app, "NB000001", "NB000002");
                var selector = page.Descendants().OfType<PreObservationNeoBeatSelector>().Single();
                var choices = ((PreObservationNeoBeatSelectorViewModel)selector.BindingContext).SelectableNeoBeats;
                StartedApp.Tap(selector.Descendants().OfType<Label>().First(l => l.GestureRecognizers.Any()));
                StartedApp.Tap(selector.Descendants().OfType<Plugin.InputKit.Shared.Controls.RadioButton>().Single(b => b.Text.Contains("NB000002")));
                Assert.Equal(new[] { "NB000002" }, choices.Where(c => c.Selected).Select(c => c.Serial));

                var viewModel = ViewModel(page);
                // Keyed by timestamp, so TryAdd keeps the first rate seen for each second. The
                // dictionary is concurrent because the event may be raised off the main thread.
                var shown = new System.Collections.Concurrent.ConcurrentDictionary<ushort, int>();
                viewModel.NewHeartRate += (s, hr) => shown.TryAdd(hr.TimeStamp, hr.HeartRate);
                TapStart(page);
                var bpm = page.Descendants().OfType<FrontPageTopPanel>().Single().Descendants().OfType<Label>();
                // Waits for the chosen monitor's connection and one of its later rates on the top
                // panel.
                WaitAllowing(() => viewModel.ConnectedNeoBeatName == "NB000002" && bpm.Any(l => l.Text == "122" || l.Text == "123"));
                StartedApp.WaitUntil(() => viewModel.TimeElapsed != "00:00");
                // The screen stays on while a session runs, and the flag is cleared after it ends.
                Assert.True(app.Activity.Window.Flags.HasFlag(Android.Views.WindowManagerFlags.KeepScreenOn));

                TapBottomButton(page, end: true);
                var session = Saved(app);
                Assert.Equal("NB000002", session.NeoBeatSerialNo);
                // Every second shown, the first one too, is in the session (a repeated second once).
                Assert.Equal(shown.OrderBy(p => p.Key), session.HeartRates.Select(hr => new KeyValuePair<ushort, int>(hr.TimeStamp, hr.HeartRate)));
                StartedApp.WaitUntil(() => !app.Activity.Window.Flags.HasFlag(Android.Views.WindowManagerFlags.KeepScreenOn));
                // Clears the links so the next test starts with none.
                App.Settings.BondedNeoBeats = new Dictionary<string, long>();
            }
        }

        [Fact]
        public void R1R3_AFirstDetectedStartTakesTheNearestNeoBeatAndTheListSwitchesToAnother()
        {
            Monitor("NB000003", -50, "Normal", 90);
            // RSSI -50 against -75: the first-detected start must connect NB000003, the nearer
            // one.
            Monitor("NB000004", -75, "Normal", 140);
            using (var app = new StartedApp())
            {
                // A bond only needs its key here; the tick value 1 is not read by these
                // assertions.
                App.Settings.BondedNeoBeats = new Dictionary<string, long> { ["NB000003"] = 1, ["NB000004"] = 1 };
                var page = app.WaitForPage<SessionRegistrationPage>();
                TapStart(page);
                var viewModel = ViewModel(page);
                // The button shows the count of 2, so the other linked monitor can be switched to.
                WaitAllowing(() => viewModel.ConnectedNeoBeatName == "NB000003" && viewModel.ShowNeoBeatsButton && viewModel.NumberOfNeoBeats == "2");

                StartedApp.Tap(page.Descendants().OfType<ShowNeoBeatsButton>().Single().Descendants().OfType<Grid>().First());
                var popup = page.Descendants().OfType<ChangeNeoBeatPopupList>().Single();
                StartedApp.WaitUntil(() => popup.IsVisible);
                StartedApp.Tap(popup.Descendants().OfType<Label>().Single(l => l.Text == "NB000004"));
                StartedApp.WaitUntil(() => viewModel.ConnectedNeoBeatName == "NB000004" && !popup.IsVisible);

                TapBottomButton(page, end: true);
                Assert.Equal("NB000004", Saved(app).NeoBeatSerialNo);
                App.Settings.BondedNeoBeats = new Dictionary<string, long>();
            }
        }

        [Fact]
        public void R1_AFirstDetectedStartChoosesOnceAmongNeoBeatsSeenTogether()
        {
            Monitor("NB000006", -50, "Normal", 90);
            Monitor("NB000007", -70, "Normal", 100);
            using (var app = new StartedApp())
            {
                App.Settings.BondedNeoBeats = new Dictionary<string, long> { ["NB000006"] = 1, ["NB000007"] = 1 };
                app.WaitForPage<SessionRegistrationPage>();
                // A selector service created on its own, outside the page, so its choices can be
                // observed directly.
                var selector = new NeoBeatConnectionSelectorService();
                var chosen = new System.Collections.Concurrent.ConcurrentQueue<string>();
                selector.DeviceToConnectToDiscovered += (s, neoBeat) => chosen.Enqueue(neoBeat.SerialNumber);
                Looper.MainLooper.Send(() => selector.CheckPermissionsAndStartScanning(null));
                WaitAllowing(() => chosen.Count > 0);
                // The extra 1.5 seconds give it time to choose a second time; only one choice, the
                // stronger NB000006, is allowed.
                System.Threading.Thread.Sleep(1500);
                Looper.MainLooper.Send(selector.Reset);
                Assert.Equal(new[] { "NB000006" }, chosen);
                App.Settings.BondedNeoBeats = new Dictionary<string, long>();
            }
        }

        [Fact]
        public void R2_ALinkedNeoBeatPutOnThePatientAfterItWasFirstSeenIsConnectedAndItsLossResetsTheDisplay()
        {
            // In Debriefing mode the linked monitor is seen but not connected, so after 1.5
            // seconds no name is shown.
            Monitor("NB000005", -60, "Debriefing", 80);
            using (var app = new StartedApp())
            {
                App.Settings.BondedNeoBeats = new Dictionary<string, long> { ["NB000005"] = 1 };
                var page = app.WaitForPage<SessionRegistrationPage>();
                TapStart(page);
                var viewModel = ViewModel(page);
                WaitAllowing(() => page.Descendants().OfType<ModalStartButton>().All(m => !m.IsVisible));
                System.Threading.Thread.Sleep(1500);
                Assert.Equal("", viewModel.ConnectedNeoBeatName);

                Monitor("NB000005", -60, "Normal", 80);
                // The rewrite gets a last-write time 5 seconds ahead of now, distinct from the
                // first write's.
                File.SetLastWriteTimeUtc(Path.Combine(_monitors, "NB000005.json"), DateTime.UtcNow.AddSeconds(5));
                StartedApp.WaitUntil(() => viewModel.ConnectedNeoBeatName == "NB000005");

                // Out of reach: the connection drops and the heart rate display is reset.
                File.Delete(Path.Combine(_monitors, "NB000005.json"));
                var labels = page.Descendants().OfType<FrontPageTopPanel>().Single().Descendants().OfType<Label>();
                // A reset display shows a single space in place of the heart rate.
                StartedApp.WaitUntil(() => viewModel.ConnectedNeoBeatName == "" && labels.Any(l => l.Text == " "));
                // Cancels rather than ends, so this session is not saved.
                TapBottomButton(page, end: false);
                App.Settings.BondedNeoBeats = new Dictionary<string, long>();
            }
        }

        [Fact]
        public void R4R5R6_TheFullPageRecordsSpansStampsUndoesAndBreathingWithItsReminder()
        {
            using (var app = new StartedApp())
            {
                App.Settings.BreathingAssessmentReminderEnabled = true;
                // A one-second duration makes the breathing reminder show quickly.
                App.Settings.BreathingAssessmentDurationSeconds = 1;
                var page = LinkAndReopenHome(app);
                TapStart(page);
                StartedApp.WaitUntil(() => page.Descendants().OfType<ModalStartButton>().All(m => !m.IsVisible));

                var breathing = page.Descendants().OfType<BreathingSelector>().Single();
                var reminder = breathing.Descendants().OfType<RelativeLayout>().Single();
                StartedApp.WaitUntil(() => reminder.IsVisible);
                // Taps the second tappable option of the breathing selector, which must hide the
                // reminder.
                StartedApp.Tap(breathing.Descendants().OfType<StackLayout>().Where(s => s.GestureRecognizers.Any()).ElementAt(1));
                StartedApp.WaitUntil(() => !reminder.IsVisible);

                // Suction, ventilation and clamp-cord are kept. The swipes remove dry-stimulation
                // and heart-rate check.
                StartedApp.Tap(ActivityButton(page, ActivityType.Suction));
                StartedApp.Tap(ActivityButton(page, ActivityType.Ventilation));
                StartedApp.Tap(ActivityButton(page, ActivityType.DryStimulate));
                SwipeLeft(ActivityButton(page, ActivityType.DryStimulate));
                StartedApp.Tap(ActivityButton(page, ActivityType.ClampCord));
                StartedApp.Tap(ActivityButton(page, ActivityType.CheckHr));
                SwipeLeft(ActivityButton(page, ActivityType.CheckHr));

                TapBottomButton(page, end: true);
                var activities = Saved(app).Activities;
                var breathingTypes = new[] { ActivityType.NotBreathing, ActivityType.Breathing, ActivityType.Gasping };
                // The breathing entries saved are NotBreathing and then Breathing, in that order.
                Assert.Equal(breathingTypes.Take(2), activities.Where(a => breathingTypes.Contains(a.Type)).Select(a => a.Type));
                // Ventilation stopped the suction; the running ventilation ended with the session.
                var suction = activities.Single(a => a.Type == ActivityType.Suction);
                var ventilation = activities.Single(a => a.Type == ActivityType.Ventilation);
                Assert.False(suction.Deleted || ventilation.Deleted);
                // Suction stopped no later than 1000 after ventilation started, in the units of
                // Start and Stop.
                Assert.True(suction.Stop <= ventilation.Start + 1000);
                Assert.True(activities.Single(a => a.Type == ActivityType.DryStimulate).Deleted);
                Assert.False(activities.Single(a => a.Type == ActivityType.ClampCord).Deleted);
                Assert.True(activities.Single(a => a.Type == ActivityType.CheckHr).Deleted);
            }
        }

        [Fact]
        public void R4R8_TheSimplifiedBreathingButtonRecordsBreathingAndNotBreathingAndCancelSavesNothing()
        {
            using (var app = new StartedApp())
            {
                App.Settings.SimplifiedRegistrationPage = true;
                var page = LinkAndReopenHome(app);
                Assert.Empty(page.Descendants().OfType<BreathingSelector>());
                TapStart(page);
                var viewModel = ViewModel(page);
                StartedApp.WaitUntil(() => page.Descendants().OfType<ModalStartButton>().All(m => !m.IsVisible));
                // The count before is taken so that cancelling can be shown to add no session.
                var before = SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result.Count;
                var recorded = new List<ActivityType>();
                foreach (var button in page.Descendants().OfType<ActivityTimeSpanButton>())
                {
                    // Every activity button reports what it registers, in order.
                    button.NewActivityRegistered += (s, e) => recorded.Add(e.Type);
                }

                // Two taps on the single breathing button record NotBreathing and then Breathing.
                StartedApp.Tap(ActivityButton(page, ActivityType.Breathing));
                StartedApp.Tap(ActivityButton(page, ActivityType.Breathing));
                Assert.Equal(new[] { ActivityType.NotBreathing, ActivityType.Breathing }, recorded);

                // Cancelling records one more NotBreathing and brings the start button back.
                TapBottomButton(page, end: false);
                StartedApp.WaitUntil(() => page.Descendants().OfType<ModalStartButton>().Single().IsVisible);
                Assert.Equal(new[] { ActivityType.NotBreathing, ActivityType.Breathing, ActivityType.NotBreathing }, recorded);
                // After the cancel there is no session left to end.
                Assert.Null(viewModel.EndSession());
                Assert.Equal(before, SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result.Count);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void R7_EndingFromTheLengthReminderOrTheInactivityMessageStopsTheRunningActivityOnTheMainThreadAndSaves(bool reminder)
        {
            using (var app = new StartedApp())
            {
                App.Settings.SessionDurationReminderEnabled = reminder;
                App.Settings.SessionDurationReminderAfterMinutes = 5;
                var page = app.WaitForPage<SessionRegistrationPage>();
                TapStart(page);
                StartedApp.WaitUntil(() => page.Descendants().OfType<ModalStartButton>().All(m => !m.IsVisible));
                bool? stoppedOnMain = null;
                // Records whether the suction's stop was registered on the main looper.
                page.Descendants().OfType<ActivityButtonsPanel>().Single().NewActivityRegistered += (s, e) => stoppedOnMain = Looper.MainLooper.IsCurrentThread;
                StartedApp.Tap(ActivityButton(page, ActivityType.Suction));

                // The length reminder comes after 5 minutes, the inactivity message after 10.
                Looper.MainLooper.Send(() => ViewModel(page).Tick(DateTime.UtcNow.AddMinutes(reminder ? 5.5 : 10.5)));
                // The same answer serves both dialogs, and in both cases the session is ended and
                // saved.
                StartedApp.Answer(AppResources.RegistrationReminderCancel);
                var session = Saved(app);
                Assert.True(stoppedOnMain);
                Assert.False(session.Activities.Single(a => a.Type == ActivityType.Suction).Deleted);
                // Turned off again so the reminder does not carry into later tests.
                App.Settings.SessionDurationReminderEnabled = false;
            }
        }

        [Fact]
        public void R9_AMoyoOnlyCaseIsSavedAndOpensTheViewer()
        {
            using (var app = new StartedApp())
            {
                App.Settings.TransferRawDataMoyo = true;
                var page = LinkAndReopenHome(app);
                var button = page.Descendants().OfType<Button>().Single(b => b.Text == AppResources.MoyoOnlyCase);
                // The Moyo-only button is clicked on the main looper. The saved session has
                // MoyoOnly set and a single MoyoTransfer activity.
                Looper.MainLooper.Send(() => ((IButtonController)button).SendClicked());

                var session = Saved(app);
                Assert.True(session.MoyoOnly);
                Assert.Equal(ActivityType.MoyoTransfer, Assert.Single(session.Activities).Type);
            }
        }
    }
}
