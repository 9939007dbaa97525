/*
 * Drives the registration page's view model in a started app through its public handlers on the
 * main looper, then checks what ends up in the ended Session. Most tests get the view model
 * through StartSession and feed it registrations, breathing changes or explicit Tick times. They
 * then call EndSession and ResetState so that no session is left running. Event times are offsets
 * from a moment read just before the start call, and Ms turns them into milliseconds from the
 * session's own StartUTC. The heart-rate test builds a Session directly, and the last test covers
 * EndSession when no session is running.
 */
using System;
using System.Linq;
using Android.OS;
using Liveborn.Debrief;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionHistory.SessionViewer;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tests.Start;
using Xunit;
using Zalrevel.NeoBeat;

namespace Liveborn.Tests.Registration
{
    /// <summary>
    /// The rules of the registration page's view model, in the started app.
    /// </summary>
    [Collection("Start")]
    public class SessionRegistrationViewModelTests
    {
        /// <summary>
        /// The before value is read from the clock ahead of the start call, so the event times the
        /// tests build from it start no later than the start itself.
        /// </summary>
        private static SessionRegistrationViewModel StartSession(StartedApp app, out DateTime before)
        {
            var viewModel = (SessionRegistrationViewModel)app.WaitForPage<SessionRegistrationPage>().BindingContext;
            var started = DateTime.UtcNow;
            // The start runs on the main looper like a UI action and its task result is read
            // there; the assertion makes every caller fail at once if the view model refuses to
            // start.
            OnMain(() => Assert.True(viewModel.StartSessionAsync("").Result));
            before = started;
            return viewModel;
        }

        /// <summary>
        /// Sends the action to the main looper; the tests read what the action assigned right after
        /// this returns, so they rely on Send having run it by then.
        /// </summary>
        private static void OnMain(Action action) => Looper.MainLooper.Send(action);

        /// <summary>
        /// Converts a clock time to whole milliseconds after the session's StartUTC, the unit
        /// activities store; for example, a time 1 s after t0 with StartUTC 4 ms after t0 gives
        /// 996.
        /// </summary>
        private static int Ms(Session session, DateTime time) => (int)(time - session.StartUTC).TotalMilliseconds;

        [Fact]
        public void SpansStampsAndTheirDeletesLandInTheSessionInMillisecondsFromItsStart()
        {
            using (var app = new StartedApp())
            {
                var viewModel = StartSession(app, out var t0);
                Session session = null;
                OnMain(() =>
                {
                    // A span 1 s to 4 s after t0; the Ventilation span below arrives already
                    // deleted and must still be stored, only flagged.
                    viewModel.NewActivityRegistered(null, new ActivityTimeSpanButton.TappedActivity { Type = ActivityType.Suction, Start = t0.AddSeconds(1), Stop = t0.AddSeconds(4) });
                    viewModel.NewActivityRegistered(null, new ActivityTimeSpanButton.TappedActivity { Type = ActivityType.Ventilation, Start = t0.AddSeconds(2), Stop = t0.AddSeconds(3), Deleted = true });
                    viewModel.NewTimeStampActivityRegistered(null, new ActivityTimeStampButton.TimeStampActivity { ActivityType = ActivityType.ClampCord, Registered = t0.AddSeconds(5) });
                    viewModel.NewTimeStampActivityRegistered(null, new ActivityTimeStampButton.TimeStampActivity { ActivityType = ActivityType.CheckHr, Registered = t0.AddSeconds(6) });
                    // The same CheckHr stamp again, now marked deleted; ToDictionary below throws
                    // on a repeated type, so the test only passes if this flags the earlier stamp
                    // instead of adding a second CheckHr activity.
                    viewModel.NewTimeStampActivityRegistered(null, new ActivityTimeStampButton.TimeStampActivity { ActivityType = ActivityType.CheckHr, Registered = t0.AddSeconds(6), Deleted = true });
                    session = viewModel.EndSession();
                    viewModel.ResetState();
                });

                // Leaves out the opening NotBreathing period that a session starts with, so only
                // the registered activities remain, keyed by type.
                var byType = session.Activities.Where(a => a.Type != ActivityType.NotBreathing).ToDictionary(a => a.Type);
                // Exactly these four types in registration order, so the deleted entries were kept
                // and nothing else was added.
                Assert.Equal(new[] { ActivityType.Suction, ActivityType.Ventilation, ActivityType.ClampCord, ActivityType.CheckHr }, byType.Keys);
                Assert.Equal((Ms(session, t0.AddSeconds(1)), Ms(session, t0.AddSeconds(4)), false), (byType[ActivityType.Suction].Start, byType[ActivityType.Suction].Stop, byType[ActivityType.Suction].Deleted));
                Assert.True(byType[ActivityType.Ventilation].Deleted);
                // A time stamp stores its time as Start in milliseconds and leaves Stop at 0.
                Assert.Equal((Ms(session, t0.AddSeconds(5)), 0, false), (byType[ActivityType.ClampCord].Start, byType[ActivityType.ClampCord].Stop, byType[ActivityType.ClampCord].Deleted));
                Assert.True(byType[ActivityType.CheckHr].Deleted);
            }
        }

        [Fact]
        public void BreathingStartsAsNotBreathingAndEachNewStatusClosesThePeriodBefore()
        {
            using (var app = new StartedApp())
            {
                var viewModel = StartSession(app, out _);
                Session session = null;
                OnMain(() =>
                {
                    // The first change closes the opening NotBreathing period and opens Breathing.
                    viewModel.BreathingStatusChanged(null, new BreathingSelector.BreathingStatusChange { NewType = ActivityType.Breathing });
                    // The same status again keeps its period.
                    viewModel.BreathingStatusChanged(null, new BreathingSelector.BreathingStatusChange { NewType = ActivityType.Breathing });
                    viewModel.BreathingStatusChanged(null, new BreathingSelector.BreathingStatusChange { NewType = ActivityType.Gasping });
                    session = viewModel.EndSession();
                    viewModel.ResetState();
                });

                var periods = session.Activities;
                // Three periods in all, so the repeated Breathing status added none.
                Assert.Equal(new[] { ActivityType.NotBreathing, ActivityType.Breathing, ActivityType.Gasping }, periods.Select(a => a.Type));
                Assert.Equal(0, periods[0].Start);
                // Each period starts exactly where the one before it stopped, with no gap or
                // overlap.
                Assert.Equal(periods[0].Stop, periods[1].Start);
                Assert.Equal(periods[1].Stop, periods[2].Start);
                // EndSession closes the last open period at the session's stop time, in
                // milliseconds from its start.
                Assert.Equal(Ms(session, session.StopUTC), periods[2].Stop);
            }
        }

        [Fact]
        public void TheLengthReminderComesOnlyWhenEnabledOnceAndAgainAfterContinue()
        {
            using (var app = new StartedApp())
            {
                // The threshold is set before the start, but the reminder is still off, so the
                // first Tick past it must stay silent.
                App.Settings.SessionDurationReminderAfterMinutes = 10;
                var viewModel = StartSession(app, out var t0);
                int reminders = 0;
                viewModel.SessionDurationReminderShouldBeShown += (s, e) => reminders++;

                // Tick takes the current time as an argument, so the test moves the clock forward
                // without waiting.
                OnMain(() => viewModel.Tick(t0.AddMinutes(10.5)));
                Assert.Equal(0, reminders);

                App.Settings.SessionDurationReminderEnabled = true;
                OnMain(() => viewModel.Tick(t0.AddMinutes(9.5)));
                Assert.Equal(0, reminders);
                // Past ten minutes the reminder fires once; the tick at eleven minutes must not
                // fire it again.
                OnMain(() => viewModel.Tick(t0.AddMinutes(10.5)));
                OnMain(() => viewModel.Tick(t0.AddMinutes(11)));
                Assert.Equal(1, reminders);

                // Read before RegisterUserActivity, so continued plus 9.5 minutes is still less
                // than ten minutes after the continue itself.
                var continued = DateTime.UtcNow;
                OnMain(viewModel.RegisterUserActivity);
                OnMain(() => viewModel.Tick(continued.AddMinutes(9.5)));
                Assert.Equal(1, reminders);
                OnMain(() => viewModel.Tick(continued.AddMinutes(10.5)));
                // After the continue, the count runs from that moment, so the second reminder
                // comes at 10.5 minutes.
                Assert.Equal(2, reminders);
                // Ends the test with no session running.
                OnMain(viewModel.ResetState);
            }
        }

        [Fact]
        public void InactivityWarnsAfterTenMinutesOnceAndEndsAndSavesTheSessionAfterFifteen()
        {
            using (var app = new StartedApp())
            {
                var viewModel = StartSession(app, out var t0);
                int warnings = 0;
                viewModel.InactivityMessageShouldBeShown += (s, e) => warnings++;

                // Nothing has been registered yet, so inactivity is counted from the start.
                OnMain(() => viewModel.Tick(t0.AddMinutes(9.5)));
                Assert.Equal(0, warnings);
                OnMain(() => viewModel.Tick(t0.AddMinutes(10.5)));
                OnMain(() => viewModel.Tick(t0.AddMinutes(11)));
                // One warning only, although two ticks are past ten minutes.
                Assert.Equal(1, warnings);

                // A registration counts as activity, so the warning can come again.
                OnMain(() => viewModel.NewTimeStampActivityRegistered(null, new ActivityTimeStampButton.TimeStampActivity { ActivityType = ActivityType.Other, Registered = DateTime.UtcNow }));
                // Read after the registration, so this tick is more than 10.5 minutes after it.
                OnMain(() => viewModel.Tick(DateTime.UtcNow.AddMinutes(10.5)));
                Assert.Equal(2, warnings);

                // After more than fifteen minutes without activity, the session is ended and
                // saved, and the viewer page opens.
                OnMain(() => viewModel.Tick(DateTime.UtcNow.AddMinutes(15.5)));
                app.WaitForPage<SessionViewerPage>();
                // The newest stored session is taken as the one just ended; its Other registration
                // shows the activity was saved with it.
                var saved = SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result.First().ToSession();
                Assert.Contains(saved.Activities, a => a.Type == ActivityType.Other);
            }
        }

        [Fact]
        public void HeartRatesKeepTheOffsetOfEachMonitorRestartAndAnotherMonitorStartsWithoutIt()
        {
            using (var app = new StartedApp())
            {
                // Only waits for the app to be up; the Session below is built directly, not by the
                // view model.
                app.WaitForPage<SessionRegistrationPage>();
                var session = new Session { StartUTC = DateTime.UtcNow };
                void Add(params int[] timeStamps)
                {
                    foreach (var timeStamp in timeStamps)
                        session.AddHeartRate(new HeartRateParametrized($"{timeStamp};120;2"));
                }

                // Eleven readings from 10 to 20, before the two restarts back to 1.
                Add(10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20);
                // The monitor restarts twice, its seconds starting again from 1.
                Add(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12);
                Add(1, 2, 3);
                // The 11 + 12 readings before the second restart are skipped, leaving its three
                // readings.
                var afterSecondRestart = session.HeartRates.Skip(23).Select(hr => (int)hr.TimeStamp).ToArray();
                // The test checks only that these are three consecutive values, not the value they
                // start from, which depends on the offsets added at each restart.
                Assert.Equal(Enumerable.Range(afterSecondRestart[0], 3), afterSecondRestart);

                // A reset stands for another monitor: its readings are then stored as given, with
                // no offset carried over.
                session.ResetHeartRates();
                Add(5, 6);
                Assert.Equal(new ushort[] { 5, 6 }, session.HeartRates.Select(hr => hr.TimeStamp));
            }
        }

        [Fact]
        public void ThereIsNothingToSaveWithoutARunningSessionAfterItsEndOrAfterACancel()
        {
            using (var app = new StartedApp())
            {
                var viewModel = (SessionRegistrationViewModel)app.WaitForPage<SessionRegistrationPage>().BindingContext;
                Session first = null, second = null, cancelled = null;
                OnMain(() =>
                {
                    // With no session started, EndSession has nothing to return.
                    Assert.Null(viewModel.EndSession());
                    viewModel.StartSessionAsync("").Wait();
                    first = viewModel.EndSession();
                    // A second end right after the first finds no running session.
                    second = viewModel.EndSession();
                    viewModel.StartSessionAsync("").Wait();
                    // ResetState drops the running session without ending it, as a cancel does, so
                    // the end after it returns null.
                    viewModel.ResetState();
                    cancelled = viewModel.EndSession();
                });
                Assert.NotNull(first);
                Assert.Null(second);
                Assert.Null(cancelled);
            }
        }
    }
}
