/*
 * Drives the running app through its session history as a user would: sorting the list, opening a
 * session, zooming its chart, editing and deleting details, and opening the debrief pages. Each
 * test starts the app with StartedApp, writes sessions through SessionRepository with Save, then
 * reaches the history page with OpenHistory and a session's viewer with OpenFromList. Controls are
 * changed only inside Looper.MainLooper.Send calls. StartedApp.WaitUntil, or Poll for database
 * reads, waits for the app to catch up. Newborn ids carry a fresh Guid fragment, so rows left by
 * other tests in the same database are filtered out by prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Widget;
using Liveborn.Debrief;
using Liveborn.Localization;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionHistory;
using Liveborn.Tabs.SessionHistory.SessionViewer;
using Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView;
using Liveborn.Tabs.SessionHistory.SessionViewer.Debrief;
using Liveborn.Tabs.SessionHistory.SessionViewer.Debrief.HBBChecklist;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tests.Start;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;
using Xunit;
using Icon = Zalrevel.NeoBeat.Forms.Icon;
using Picker = Xamarin.Forms.Picker;

namespace Liveborn.Tests.History
{
    /// <summary>
    /// The history jobs H1, H3, H4 and H5 from the app's start, on sessions saved by the app's own
    /// session code, acted on as a user would.
    /// </summary>
    [Collection("Start")]
    public class HistoryJobTests
    {
        /// <summary>
        /// Saves a session as the app does at the end of a registration; complete ones carry every
        /// detail an upload needs.
        /// </summary>
        internal static Session Save(DateTime start, TimeSpan duration, string newbornId, bool complete = true,
            bool uploaded = false, Action<Session> fill = null)
        {
            // A fresh Guid keeps repeated saves apart, and StopUTC is start plus duration, so the
            // Duration column sorts by the TimeSpan passed in.
            var session = new Session { Id = Guid.NewGuid(), StartUTC = start, StopUTC = start + duration, NewbornId = newbornId };
            if (complete)
            {
                // Only complete sessions get an outcome, providers and observer; in H1 the one
                // incomplete session is the row expected to show the red observation icon.
                session.Outcome = 1;
                session.Providers = 2;
                session.ObserverId = "OBS";
            }
            // fill runs after the completeness fields, so a caller can override them or add heart
            // rates and activities before the single save.
            fill?.Invoke(session);
            // Blocking on Wait means the row is in the database before the caller opens any page
            // that lists it.
            new SessionRepository().SaveDbSessionToDevice(new DbSession(session) { IsUploaded = uploaded }).Wait();
            return session;
        }

        /// <summary>
        /// Goes back to the root page, and from there to the history page by the bottom menu.
        /// </summary>
        internal static SessionHistoryPage OpenHistory(StartedApp app)
        {
            // Set inside the wait lambda below, so after the wait it holds the root page that
            // matched.
            Page root = null;
            Looper.MainLooper.Send(() => Application.Current.MainPage.Navigation.PopToRootAsync(false));
            // The wait ends only when the NavigationPage's root is the page the activity shows,
            // which means the pop has finished.
            StartedApp.WaitUntil(() => (root = ((NavigationPage)Application.Current.MainPage).RootPage) == app.Activity.ShownPage);
            // If history is already the root page, no menu tap is needed.
            if (root is SessionHistoryPage history)
            {
                return history;
            }
            // The wait gives the bottom menu time to be built; the history entry is taken to be
            // the tappable view in grid column 1.
            View item = null;
            StartedApp.WaitUntil(() => (item = root.Descendants().OfType<BottomMenu>().SelectMany(m => m.Descendants()).OfType<View>()
                .FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Grid.GetColumn(v) == 1)) != null);
            StartedApp.Tap(item);
            return app.WaitForPage<SessionHistoryPage>();
        }

        /// <summary>
        /// The list rows of the sessions whose newborn id starts with the tag, in list order.
        /// </summary>
        private static List<SessionHistoryListViewCellViewModel> Rows(SessionHistoryPage page, string tag, int count)
        {
            // Filled inside the wait lambda, so the list returned is the one that satisfied the
            // count.
            List<SessionHistoryListViewCellViewModel> rows = null;
            var list = page.Descendants().OfType<ListView>().Single();
            // While ItemsSource is null or of another type, the `as` cast gives null and Count is
            // null, so the wait goes on. Rows with a null CaseId fail the `== true` test and are
            // skipped.
            StartedApp.WaitUntil(() => (rows = (list.ItemsSource as IEnumerable<SessionHistoryListViewCellViewModel>)?
                .Where(r => r.CaseId?.StartsWith(tag) == true).ToList())?.Count == count);
            return rows;
        }

        /// <summary>
        /// Opens the viewer of a saved session by tapping its row in the history list, and waits
        /// until the viewer's ManualInput section exists so callers can reach its entries.
        /// </summary>
        internal static SessionViewerPage OpenFromList(StartedApp app, SessionHistoryPage page, Session session)
        {
            var list = page.Descendants().OfType<ListView>().Single();
            // Waits until exactly one row starts with this newborn id, so the list has loaded and
            // the row is there before it is tapped.
            Rows(page, session.NewbornId, 1);
            Looper.MainLooper.Send(() =>
            {
                // The index is taken in the full ItemsSource, not the filtered rows, because
                // NotifyRowTapped needs the row's position in the ListView.
                var items = ((IEnumerable<SessionHistoryListViewCellViewModel>)list.ItemsSource).ToList();
                list.NotifyRowTapped(items.FindIndex(r => r.Id == session.Id.ToString()), null);
            });
            var viewer = app.WaitForPage<SessionViewerPage>();
            StartedApp.WaitUntil(() => viewer.Descendants().OfType<ManualInput>().Any());
            return viewer;
        }

        /// <summary>
        /// Returns the sort glyph of a column header, or null when it is hidden; a null result
        /// means that column is not the sort key.
        /// </summary>
        private static string SortIcon(SessionHistoryPage page, string columnId)
        {
            // Headers are StackLayouts found by ClassId, and their last Label holds the sort
            // glyph.
            var label = page.Descendants().OfType<StackLayout>().Single(s => s.ClassId == columnId).Children.OfType<Label>().Last();
            return label.IsVisible ? label.Text : null;
        }

        private static void TapHeader(SessionHistoryPage page, string columnId) =>
            StartedApp.Tap(page.Descendants().OfType<StackLayout>().Single(s => s.ClassId == columnId));

        /// <summary>
        /// SendClicked on IButtonController raises Clicked as a real tap would, and it runs on the
        /// main looper.
        /// </summary>
        private static void Click(Button button) => Looper.MainLooper.Send(() => ((IButtonController)button).SendClicked());

        /// <summary>
        /// Reads the saved session back; .Result blocks, so this is called from the test thread, as
        /// Poll's summary explains.
        /// </summary>
        private static Session Stored(Session session) => new SessionRepository().GetSessionAsync(session.Id.ToString()).Result;

        /// <summary>
        /// Waits on the test thread, for conditions that read the database: a blocking read on the
        /// main thread would wait for the main thread itself.
        /// </summary>
        internal static void Poll(Func<bool> condition)
        {
            // Conditions get 30 seconds, checked every 50 ms. The condition is tested before the
            // deadline, so one that becomes true at the last moment still passes.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Saves a (oldest, uploaded, 59:59), b (incomplete, 1:02:05) and c (newest, 30 s). Newest
        /// first gives c, b, a with the grey, red and grey-cloud icons. Sorting by Duration
        /// descending gives b, a, c; the second tap flips to c, a, b.
        /// </summary>
        [Fact]
        public void H1_NewestFirstWithStatusIconsAndEachColumnSortsByValueShowingTheOrderInForce()
        {
            using (var app = new StartedApp())
            {
                app.WaitForPage<SessionRegistrationPage>();
                var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
                var now = DateTime.UtcNow;
                Save(now.AddHours(-3), new TimeSpan(0, 59, 59), tag + "a", uploaded: true);
                Save(now.AddHours(-2), new TimeSpan(1, 2, 5), tag + "b", complete: false);
                var newest = Save(now.AddHours(-1), TimeSpan.FromSeconds(30), tag + "c");
                var page = OpenHistory(app);

                var rows = Rows(page, tag, 3);
                Assert.Equal(new[] { "c", "b", "a" }, rows.Select(r => r.CaseId.Substring(8)));
                Assert.Equal(new[] { SessionHistoryListViewImages.ObservationGrey, SessionHistoryListViewImages.ObservationRed, SessionHistoryListViewImages.ObservationGreyCloud },
                    rows.Select(r => r.ObservationStatusImageSource));
                // Icons are compared by their glyph text, which is what SortIcon returns.
                var down = Icon.SortVerticalDownBold.Symbol.ToString();
                var up = Icon.SortVerticalUpBold.Symbol.ToString();
                Assert.Equal(down, SortIcon(page, "DateTimeColumnId"));

                // Once Duration is the sort key, the Date header's glyph is hidden, so SortIcon
                // returns null for it.
                TapHeader(page, "DurationColumnId");
                Assert.Equal(new[] { "b", "a", "c" }, Rows(page, tag, 3).Select(r => r.CaseId.Substring(8)));
                Assert.Equal(down, SortIcon(page, "DurationColumnId"));
                Assert.Null(SortIcon(page, "DateTimeColumnId"));
                TapHeader(page, "DurationColumnId");
                Assert.Equal(new[] { "c", "a", "b" }, Rows(page, tag, 3).Select(r => r.CaseId.Substring(8)));
                Assert.Equal(up, SortIcon(page, "DurationColumnId"));

                // Back on the Date column the order is ascending, a, b, c, with the up glyph.
                TapHeader(page, "DateTimeColumnId");
                Assert.Equal(new[] { "a", "b", "c" }, Rows(page, tag, 3).Select(r => r.CaseId.Substring(8)));
                Assert.Equal(up, SortIcon(page, "DateTimeColumnId"));

                // Back from a session the list is loaded anew, newest first, and says so.
                TapHeader(page, "DurationColumnId");
                // The list is sorted by Duration just before leaving, so the newest-first order
                // seen on return must come from the reload, not from the last sort.
                var viewer = OpenFromList(app, page, newest);
                Looper.MainLooper.Send(() => viewer.Navigation.PopAsync(false));
                // The wait ends only when the history page is shown again, Date shows the down
                // glyph and Duration shows none.
                StartedApp.WaitUntil(() => app.Activity.ShownPage == page && SortIcon(page, "DateTimeColumnId") == down && SortIcon(page, "DurationColumnId") == null);
                Assert.Equal(new[] { "c", "b", "a" }, Rows(page, tag, 3).Select(r => r.CaseId.Substring(8)));
            }
        }

        /// <summary>
        /// Records a session with a NeoBeat read from a JSON file reporting a heart rate of 110,
        /// checks the viewer's Gantt rows, pinch zoom, pan and an activity note, then checks that a
        /// gap in the heart rates splits the plot. The environment variable points the app at that
        /// temporary folder. The finally block clears the variable and deletes the folder even when
        /// an assertion fails.
        /// </summary>
        [Fact]
        public void H3_ARecordedSessionShowsEveryTypeWithTheHeartRatePlotZoomsAndKeepsAComment()
        {
            var monitors = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "monitors-" + Guid.NewGuid())).FullName;
            Environment.SetEnvironmentVariable("NEOBEAT_STANDIN_DIR", monitors);
            System.IO.File.WriteAllText(System.IO.Path.Combine(monitors, "NB000033.json"), "{\"SerialNumber\":\"NB000033\",\"Mode\":\"Normal\",\"Rssi\":-50," +
                "\"Firmware\":\"1.2.7.0\",\"LiveStreaming\":true,\"SignalQuality\":\"Good\",\"HeartRateIntervalMs\":200,\"HeartRateSamples\":[{\"HeartRate\":110,\"SignalQuality\":2}]}");
            try
            {
                using (var app = new StartedApp())
                {
                    // NB000033 is listed as bonded before the app connects, and the list is
                    // emptied again at the end of the test.
                    App.Settings.BondedNeoBeats = new Dictionary<string, long> { ["NB000033"] = 1 };
                    var home = app.WaitForPage<SessionRegistrationPage>();
                    // The green tappable StackLayout on the registration page starts the session.
                    StartedApp.Tap(home.Descendants().OfType<StackLayout>().First(s => s.BackgroundColor == StyleGuide.QUATELINGreen && s.GestureRecognizers.Any()));
                    var registration = (SessionRegistrationViewModel)home.BindingContext;
                    StartedApp.WaitUntil(() =>
                    {
                        // The location permission that scanning needs is granted when asked for.
                        AlertDialog.Open.FirstOrDefault(d => d.Choices.Contains("Allow"))?.Click("Allow");
                        // The wait holds until the monitor is connected, the timer has moved past
                        // 00:00 and the top panel shows the 110 from the JSON file. Each pass also
                        // answers any open Allow dialog.
                        return registration.ConnectedNeoBeatName == "NB000033" && registration.TimeElapsed != "00:00"
                            && home.Descendants().OfType<FrontPageTopPanel>().Single().Descendants().OfType<Label>().Any(l => l.Text == "110");
                    });
                    var breathing = home.Descendants().OfType<BreathingSelector>().Single();
                    // The second tappable item of the breathing selector; the viewer later expects
                    // the breathing row to be NotBreathing followed by Breathing.
                    StartedApp.Tap(breathing.Descendants().OfType<StackLayout>().Where(s => s.GestureRecognizers.Any()).ElementAt(1));
                    // Dry stimulation is tapped twice and the viewer shows one registration for
                    // it; clamp cord is tapped once and also shows one.
                    StartedApp.Tap(ActivityButton(home, ActivityType.DryStimulate));
                    StartedApp.Tap(ActivityButton(home, ActivityType.DryStimulate));
                    StartedApp.Tap(ActivityButton(home, ActivityType.ClampCord));
                    // The last tappable label of the bottom buttons ends the session; confirming
                    // with Yes leads to the viewer.
                    StartedApp.Tap(home.Descendants().OfType<BottomButtons>().Single().Descendants().OfType<Label>().Last(l => l.GestureRecognizers.Any()));
                    StartedApp.Answer(AppResources.Yes);
                    var viewer = app.WaitForPage<SessionViewerPage>();
                    // The newest session in the database is the one just recorded; its id is used
                    // to read the note back after saving.
                    var session = SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result.First().ToSession();

                    var chart = viewer.Descendants().OfType<SessionGanttChart>().Single();
                    // Keyed by row name; ToDictionary would throw if two rows had the same name.
                    var rows = chart.Descendants().OfType<ActivityLayout>().ToDictionary(l => l.ViewModel.Name, l => l.ViewModel.Registrations);
                    Assert.Equal(new[] { ActivityType.NotBreathing, ActivityType.Breathing }, rows[AppResources.ViewerBreathing].Select(r => r.ActivityType));
                    Assert.Single(rows[ActivityDefinitions.GetActivityTypeName(ActivityType.DryStimulate)]);
                    Assert.Single(rows[ActivityDefinitions.GetActivityTypeName(ActivityType.ClampCord)]);
                    // Column 0 of the chart's grid holds the row titles, and the wait checks that
                    // each row's name shows up there.
                    var titles = ((Grid)chart.Content).Children.First(c => Grid.GetColumn(c) == 0);
                    StartedApp.WaitUntil(() => rows.Keys.All(name => titles.Descendants().OfType<Label>().Any(l => l.Text == name)));
                    var zoomable = chart.Descendants().OfType<Views.ResizableAbsoluteLayout>().Single();
                    Looper.MainLooper.Send(() =>
                    {
                        var pinch = (IPinchGestureController)zoomable.GestureRecognizers.OfType<PinchGestureRecognizer>().Single();
                        // Scale 2 about the centre point (0.5, 0.5); the wait below checks that
                        // the inner grid has become wider than its container.
                        pinch.SendPinchStarted(zoomable, new Point(0.5, 0.5));
                        pinch.SendPinch(zoomable, 2, new Point(0.5, 0.5));
                        pinch.SendPinchEnded(zoomable);
                    });
                    StartedApp.WaitUntil(() => zoomable.Width > 0 && zoomable.Children.First(c => c is Grid).Width > zoomable.Width);
                    // A pan after the zoom goes on from where the zoom left the chart.
                    var zoomed = zoomable.Children.First(c => c is Grid);
                    // Read after the zoom, so the assertion can require a negative offset and then
                    // a move of exactly -10 from it.
                    var offset = zoomed.TranslationX;
                    Looper.MainLooper.Send(() =>
                    {
                        var pan = (IPanGestureController)zoomable.GestureRecognizers.OfType<PanGestureRecognizer>().Single();
                        pan.SendPanStarted(zoomable, 1);
                        pan.SendPan(zoomable, -10, 0, 1);
                        pan.SendPanCompleted(zoomable, 1);
                    });
                    Assert.True(offset < 0 && zoomed.TranslationX == offset - 10, $"{offset} then {zoomed.TranslationX}");

                    // The first tappable child of the dry stimulation row is its registration bar,
                    // and tapping it opens the note dialog with an EditText.
                    var stimulation = chart.Descendants().OfType<ActivityLayout>()
                        .Single(l => l.ViewModel.Name == ActivityDefinitions.GetActivityTypeName(ActivityType.DryStimulate))
                        .Children.First(c => c.GestureRecognizers.Any());
                    StartedApp.Tap(stimulation);
                    AlertDialog dialog = null;
                    StartedApp.WaitUntil(() => (dialog = AlertDialog.Open.LastOrDefault(d => d.View is EditText)) != null);
                    ((EditText)dialog.View).Text = "  rubbed the back ";
                    dialog.Click(AppResources.Save);
                    // Saving this viewer returns to the registration page, because it was opened
                    // at the end of a session rather than from the list.
                    Click(viewer.Descendants().OfType<Button>().Single(b => b.Text == AppResources.ViewerSummarySave));
                    app.WaitForPage<SessionRegistrationPage>();

                    // The stored note has no surrounding spaces, unlike the text typed into the
                    // dialog.
                    Assert.Equal("rubbed the back", Stored(session).Activities.Single(a => a.Type == ActivityType.DryStimulate).Note);

                    // Samples 2 to 4 have no heart rate, so the curve is drawn in two pieces.
                    var withHeartRates = Save(DateTime.UtcNow.AddHours(-1), TimeSpan.FromMinutes(1), "H3" + Guid.NewGuid().ToString("N"), fill: s =>
                        s.HeartRates = Enumerable.Range(0, 20).Select(i => new Zalrevel.NeoBeat.HeartRateParametrized($"{i};{(i >= 2 && i <= 4 ? 0 : 100 + i)};2")).ToList());
                    // Twenty samples with 2, 3 and 4 empty leave runs 0–1 and 5–19, so the two
                    // line series have 2 and 15 points.
                    var plot = OpenFromList(app, OpenHistory(app), withHeartRates).Descendants().OfType<PlotView>().Single();
                    Assert.Equal(new[] { 2, 15 }, plot.Model.Series.OfType<OxyPlot.Series.LineSeries>().Select(s => s.Points.Count));
                    App.Settings.BondedNeoBeats = new Dictionary<string, long>();
                }
            }
            finally
            {
                // Runs even after a failed assertion, so later tests do not read monitors from a
                // deleted folder.
                Environment.SetEnvironmentVariable("NEOBEAT_STANDIN_DIR", null);
                System.IO.Directory.Delete(monitors, true);
            }
        }

        /// <summary>
        /// The tappable part of the activity button that shows this activity's name.
        /// </summary>
        private static View ActivityButton(Page page, ActivityType type)
        {
            // The match is either a view directly inside an ActivityTimeSpanButton or a Frame in a
            // Grid; it also needs a tap recognizer and a label with the localized name. First
            // picks the earliest in tree order.
            var name = ActivityDefinitions.GetActivityTypeName(type);
            return page.Descendants().OfType<View>().First(v => (v.Parent is ActivityTimeSpanButton || v.Parent is Grid && v is Frame)
                && v.Descendants().OfType<Label>().Any(l => l.Text == name) && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
        }

        /// <summary>
        /// Edits an incomplete session in its viewer, saves it, and checks the stored values and
        /// the values shown when it is reopened. It then deletes the session from the viewer header
        /// and checks that the not-uploaded badge matches the database.
        /// </summary>
        [Fact]
        public void H4_DetailsAreSavedAndReadBackAndANotUploadedSessionIsDeletedAfterConfirming()
        {
            using (var app = new StartedApp())
            {
                app.WaitForPage<SessionRegistrationPage>();
                var session = Save(DateTime.UtcNow.AddMinutes(-30), TimeSpan.FromMinutes(4), "H4" + Guid.NewGuid().ToString("N"), complete: false);
                var history = OpenHistory(app);
                var viewer = OpenFromList(app, history, session);
                Looper.MainLooper.Send(() =>
                {
                    // The first entry holds the newborn id and the second the observer id, in the
                    // order the viewer lays them out.
                    var entries = viewer.Descendants().OfType<Entry>().ToList();
                    entries[0].Text = session.NewbornId + "x";
                    entries[1].Text = "OBS-7";
                    viewer.Descendants().OfType<Editor>().Single().Text = "cord around the neck";
                    viewer.Descendants().OfType<CheckBox>().First().IsChecked = false;
                    viewer.Descendants().OfType<Picker>().Single().SelectedIndex = 4;
                    viewer.Descendants().OfType<Plugin.InputKit.Shared.Controls.RadioButtonGroupView>().Single().SelectedIndex = 1;
                });
                Click(viewer.Descendants().OfType<Button>().Single(b => b.Text == AppResources.ViewerSummarySave));
                // A viewer opened from the list returns to the history page on save.
                history = app.WaitForPage<SessionHistoryPage>();

                var stored = Stored(session);
                // The tuple is the stored result expected from these inputs, for example Providers
                // 5 after picker index 4.
                Assert.Equal((session.NewbornId + "x", 0, 0, 5, "OBS-7", "cord around the neck"),
                    (stored.NewbornId, stored.Outcome, stored.SessionType, stored.Providers, stored.ObserverId, stored.Comments));
                // The new id is the old one plus "x", so Rows' prefix filter would match it either
                // way; updating it keeps the lookup on the current id.
                session.NewbornId = stored.NewbornId;
                viewer = OpenFromList(app, history, session);
                Looper.MainLooper.Send(() =>
                {
                    Assert.Equal(stored.NewbornId, viewer.Descendants().OfType<Entry>().First().Text);
                    Assert.Equal(4, viewer.Descendants().OfType<Picker>().Single().SelectedIndex);
                    Assert.Equal(1, viewer.Descendants().OfType<Plugin.InputKit.Shared.Controls.RadioButtonGroupView>().Single().SelectedIndex);
                });

                var header = viewer.Descendants().OfType<SessionViewerHeader>().Single();
                // The only tappable label in the viewer header deletes the session; confirming
                // with the Delete answer returns to history.
                StartedApp.Tap(header.Children.OfType<Label>().Single(l => l.GestureRecognizers.Any()));
                StartedApp.Answer(AppResources.ViewerSummaryDelete);
                app.WaitForPage<SessionHistoryPage>();
                Assert.Null(SessionDatabaseProvider.Database.GetSessionAsync(session.Id.ToString()).Result);
                var badge = DependencyService.Get<BottomMenuViewModel>();
                // Counted on the test thread after the delete, so the badge must show the count
                // without this session.
                var notUploaded = SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result.Count(s => !s.IsUploaded);
                StartedApp.WaitUntil(() => badge.NumberOfNotUploadedSessions == notUploaded);
            }
        }

        /// <summary>
        /// With debriefs enabled, checks that a session's debrief texts are filled in, that ticking
        /// the section's box stores DebriefPerformed, and that its link opens the HBB checklist. It
        /// then checks that the texts change in French while the tick stays, and that a session
        /// whose only activity is marked deleted still gets a debrief section.
        /// </summary>
        [Fact]
        public void H5_DebriefInEnglishAndFrenchIsMarkedPerformedLeadsToTheChecklistAndBearsADeletedOnlySession()
        {
            using (var app = new StartedApp())
            {
                app.WaitForPage<SessionRegistrationPage>();
                App.Settings.DebriefEnabled = true;
                var start = DateTime.UtcNow.AddMinutes(-20);
                var session = Save(start, TimeSpan.FromMinutes(3), "H5" + Guid.NewGuid().ToString("N"), fill: s =>
                {
                    // The last argument is false for both activities here and true for the Suction
                    // activity of allDeleted below.
                    s.AddActivity(ActivityType.DryStimulate, start.AddSeconds(10), start.AddSeconds(30), false);
                    s.AddActivity(ActivityType.Ventilation, start.AddSeconds(90), start.AddSeconds(150), false);
                });
                var allDeleted = Save(start.AddMinutes(-10), TimeSpan.FromMinutes(1), "H5d" + Guid.NewGuid().ToString("N"),
                    fill: s => s.AddActivity(ActivityType.Suction, start.AddMinutes(-10), start.AddMinutes(-9), true));

                var english = OpenDebrief(app, session);
                var texts = DebriefTexts(english);
                Assert.All(texts, t => Assert.False(string.IsNullOrWhiteSpace(t)));
                Looper.MainLooper.Send(() => english.Descendants().OfType<DebriefSection>().Single().Descendants().OfType<CheckBox>().Single().IsChecked = true);
                // Polls on the test thread because Stored blocks on a database read.
                Poll(() => Stored(session).DebriefPerformed);

                StartedApp.Tap(english.Descendants().OfType<DebriefSection>().Single().Descendants().OfType<Label>().Single(l => l.GestureRecognizers.Any()));
                var checklist = app.WaitForPage<HBBChecklistPage>();
                Assert.NotEmpty(checklist.Descendants().OfType<HBBCheckListItemView>());

                // The finally block restores English so later tests do not see French resources.
                LocalizationProvider.SetLanguage(Language.French);
                try
                {
                    var french = OpenDebrief(app, session);
                    Assert.NotEqual(texts, DebriefTexts(french));
                    // The tick comes from the stored DebriefPerformed flag, so it survives the
                    // language change and the reload.
                    Assert.True(french.Descendants().OfType<DebriefSection>().Single().Descendants().OfType<CheckBox>().Single().IsChecked);
                }
                finally
                {
                    LocalizationProvider.SetLanguage(Language.English);
                }

                // Only the section's existence is checked for the session whose one activity is
                // marked deleted.
                Assert.NotNull(OpenDebrief(app, allDeleted).Descendants().OfType<DebriefSection>().Single());
            }
        }

        /// <summary>
        /// Opens history, then the session's viewer, and taps the row holding the Debrief label.
        /// Each call goes through the list, so the page is built anew each time.
        /// </summary>
        private static DebriefPage OpenDebrief(StartedApp app, Session session)
        {
            var viewer = OpenFromList(app, OpenHistory(app), session);
            var link = viewer.Descendants().OfType<StackLayout>().Single(s => s.GestureRecognizers.Any() && s.Children.OfType<Label>().Any(l => l.Text == AppResources.Debrief));
            StartedApp.Tap(link);
            return app.WaitForPage<DebriefPage>();
        }

        private static string[] DebriefTexts(DebriefPage page)
        {
            // The three texts come from the view model, not from labels, so they can be compared
            // across languages.
            var vm = (DebriefPageViewModel)page.BindingContext;
            return new[] { vm.Observation, vm.Recommendation, vm.Discussion };
        }
    }
}
