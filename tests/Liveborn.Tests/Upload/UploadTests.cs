/*
 * Drives the started app end to end against a local backend. Each test builds UploadStandIns
 * before StartedApp so the app reads the backend settings, then calls ClearPendingData and seeds
 * sessions, NeoBeat episodes and Moyo episodes through the Insert helpers. It then either taps
 * through the UI with TapMenu, StartedApp.Tap and WaitUntil, or calls UploadManager directly.
 * Results are checked against the bodies the server stored, read through Received, and against the
 * upload flags in the databases. The shared Start collection keeps these tests and TimeZoneTests
 * from running in parallel, because each of them changes HOME and process-wide databases.
 */
using System;
using System.IO;
using System.Linq;
using Android.OS;
using Liveborn.Localization;
using Liveborn.Models.Db;
using Liveborn.Models.Db.LivebornMoyoLink;
using Liveborn.Models.Db.Moyo;
using Liveborn.Tabs.SessionHistory;
using Liveborn.Tabs.SessionHistory.BatchUpload;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tabs.Settings;
using Liveborn.Tests.Start;
using Liveborn.Upload;
using Xamarin.Forms;
using Xunit;

namespace Liveborn.Tests.Upload
{
    /// <summary>
    /// Sign-in, upload and the history's upload panel, run from MainActivity against the backend
    /// and sign-in stand-ins.
    /// </summary>
    [Collection("Start")]
    public class UploadTests
    {
        [Fact]
        public void SettingsSignInShowsUserAndMissingAgreementUploadsAndSignOutClearsIt()
        {
            using (var standIns = new UploadStandIns())
            {
                // LiveBorn and Moyo are approved but NeoBeat is not, while the raw NeoBeat
                // transfer setting below is on, so after sign-in the header must report the
                // missing NeoBeat agreement.
                standIns.SetApprovals(true, false, true);
                standIns.StartServerAsync().Wait();
                using (var app = new StartedApp())
                {
                    ClearPendingData();
                    App.Settings.TransferRawDataNeoBeat = true;
                    DbSession session = InsertSession(complete: true);
                    // Column 2 of the bottom menu opens the settings page.
                    Page settings = TapMenu(app, app.WaitForPage<SessionRegistrationPage>(), 2, typeof(SettingsPage));
                    SettingsHeader header = settings.Descendants().OfType<SettingsHeader>().Single();
                    // While signed out, the header shows the login label; the same frame is tapped
                    // to sign in and later to sign out.
                    StartedApp.WaitUntil(() => VisibleLabel(header, AppResources.SettingsLogin) != null);

                    // Signing in also uploads: the complete session reaches the Observation
                    // endpoint and is flagged uploaded, as checked below.
                    StartedApp.Tap(LoginFrame(header));
                    StartedApp.WaitUntil(() => VisibleLabel(header, "Jane Doe") != null
                        && VisibleLabel(header, string.Format(AppResources.MissingDataAgreement, AppResources.NeoBeatRawData)) != null);
                    Assert.Equal(new[] { session.Id }, standIns.Received("Observation"));
                    Assert.True(SessionDatabaseProvider.Database.GetSessionAsync(session.Id).Result.IsUploaded);
                    Assert.True(new B2CUserProvider().IsUserLoggedInAsync().Result, "a new provider reads the saved sign-in");

                    // Tapping the frame again signs out; the wait needs both the login label back
                    // and the user name gone.
                    StartedApp.Tap(LoginFrame(header));
                    StartedApp.WaitUntil(() => VisibleLabel(header, AppResources.SettingsLogin) != null && VisibleLabel(header, "Jane Doe") == null);
                    Assert.Null(App.LoggedInUser);
                    // The registered provider, and not only App.LoggedInUser, must report that no
                    // user is signed in.
                    Assert.False(DependencyService.Get<B2CUserProvider>().IsUserLoggedInAsync().Result);
                }
            }
        }

        [Fact]
        public void HistoryUploadsSessionsEpisodesAndMoyoOfAnApprovedUserAndPurgesOldUploads()
        {
            using (var standIns = new UploadStandIns())
            {
                standIns.StartServerAsync().Wait();
                using (var app = new StartedApp())
                {
                    ClearPendingData();
                    // The user signs in before any data is seeded.
                    App.LoginAsync().Wait();
                    DbEpisode episode = InsertEpisode();
                    DbSession withEpisode = InsertSession(complete: true, episodeId: episode.Id);
                    DbSession incomplete = InsertSession(complete: false);
                    // This session is already uploaded and started 40 days ago, so the purge of
                    // old uploads removes it, and Received below shows its Observation is not sent
                    // again.
                    DbSession oldUploaded = InsertSession(complete: true, uploaded: true, start: DateTime.UtcNow.AddDays(-40));
                    // This session is marked uploaded but has a fixed start in the past. The
                    // NOT153 pass marks it not uploaded, so it is sent to Observation again and
                    // then purged, as the two remaining sessions and the settings flag below
                    // confirm.
                    DbSession lostNot153 = InsertSession(complete: true, uploaded: true, start: new DateTime(2020, 1, 15, 12, 0, 0, DateTimeKind.Utc));
                    // The Moyo episode is linked to the session that has the NeoBeat episode, so
                    // all three kinds are uploaded in one pass.
                    DbMoyoEpisode moyo = InsertMoyoEpisode(withEpisode.Id);

                    // Column 1 of the bottom menu opens the session history.
                    TapMenu(app, app.WaitForPage<SessionRegistrationPage>(), 1, typeof(SessionHistoryPage));
                    // Waits for the last visible effects: the Moyo body is stored and only two
                    // sessions remain, withEpisode and incomplete.
                    StartedApp.WaitUntil(() => standIns.Received("MoyoEpisode").Length == 1
                        && SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result.Count == 2);
                    // Only the incomplete session, which has no NewbornId, stays counted as not
                    // uploaded.
                    StartedApp.WaitUntil(() => DependencyService.Get<BottomMenuViewModel>().NumberOfNotUploadedSessions == 1);

                    Assert.Equal(new[] { withEpisode.Id, lostNot153.Id }.OrderBy(id => id), standIns.Received("Observation"));
                    Assert.Equal(new[] { episode.Id }, standIns.Received("NeoBeatEpisode"));
                    Assert.Equal(new[] { moyo.Id }, standIns.Received("MoyoEpisode"));
                    var sessions = SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result;
                    Assert.Equal(new[] { withEpisode.Id, incomplete.Id }.OrderBy(id => id), sessions.Select(s => s.Id).OrderBy(id => id));
                    DbSession uploaded = sessions.Single(s => s.Id == withEpisode.Id);
                    // Both flags are set because the session and its linked NeoBeat episode were
                    // both sent.
                    Assert.True(uploaded.IsUploaded && uploaded.NeoBeapEpisodeUploaded);
                    Assert.True(SessionDatabaseProvider.Database.GetEpisodeAsync(episode.Id).Result.IsUploaded);
                    Assert.True(MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllAsync().Result.Single().MoyoSessionUploaded);
                    Assert.True(App.Settings.HasMarkedPotentiallyFailedObservationsAsNotUploadedNOT153);
                }
            }
        }

        [Fact]
        public void HistoryPanelCountsWhatIsLeftAndTheBatchPageUploadsIt()
        {
            using (var standIns = new UploadStandIns())
            using (var app = new StartedApp())
            {
                ClearPendingData();
                // The server has not started yet, and LoginAsync leaves no user signed in, as the
                // next line checks.
                App.LoginAsync().Wait();
                Assert.Null(App.LoggedInUser);
                DbSession complete = InsertSession(complete: true);
                InsertSession(complete: false);
                Page history = TapMenu(app, app.WaitForPage<SessionRegistrationPage>(), 1, typeof(SessionHistoryPage));

                View uploadFrame = null;
                // The panel must show the single-session missing-info text for the incomplete
                // session and a visible upload frame whose label counts 1, the complete session;
                // that frame is kept for the tap below.
                StartedApp.WaitUntil(() => VisibleLabel(history, AppResources.HistoryXSessionsMissingInfoSingle) != null
                    && (uploadFrame = history.Descendants().OfType<Frame>().FirstOrDefault(f => f.IsVisible
                        && f.Descendants().OfType<Label>().Any(l => l.Text == $"{AppResources.HistoryUploadFiles} (1)"))) != null);
                // The not-logged-in text must stay hidden even though no user is signed in.
                Assert.Null(VisibleLabel(history, AppResources.HistoryNotLoggedIn));

                // The server starts only now, after the panel has counted what is left, so the
                // batch page's upload can reach it.
                standIns.StartServerAsync().Wait();
                StartedApp.Tap(uploadFrame);
                var batch = app.WaitForPage<BatchUploadPage>();
                Button upload = batch.Descendants().OfType<Button>().Single();
                StartedApp.WaitUntil(() => upload.IsEnabled);
                // The click is sent through the main looper, as Tap does for gestures, so the
                // page's handler runs on the main thread.
                Looper.MainLooper.Send(() => ((IButtonController)upload).SendClicked());
                StartedApp.WaitUntil(() => VisibleLabel(batch, AppResources.DataTransferred) != null);
                Assert.Equal(new[] { complete.Id }, standIns.Received("Observation"));
                Assert.True(SessionDatabaseProvider.Database.GetSessionAsync(complete.Id).Result.IsUploaded);
            }
        }

        [Fact]
        public void OnlyTheKindsTheUserApprovedAreUploaded()
        {
            using (var standIns = new UploadStandIns())
            {
                // Only NeoBeat is approved, so of the three items seeded below only the episode
                // should go out.
                standIns.SetApprovals(false, true, false);
                standIns.StartServerAsync().Wait();
                using (var app = new StartedApp())
                {
                    ClearPendingData();
                    App.LoginAsync().Wait();
                    DbEpisode episode = InsertEpisode();
                    InsertSession(complete: true, episodeId: episode.Id);
                    // This Moyo episode links to a random id that no seeded session has.
                    InsertMoyoEpisode(Guid.NewGuid().ToString());

                    // The returned 1 matches the single body stored, the NeoBeat episode; the
                    // unapproved session and Moyo episode leave nothing on the server.
                    Assert.Equal(1, DependencyService.Get<UploadManager>().StartUploadIfLoggedIn().Result);
                    Assert.Equal(new[] { episode.Id }, standIns.Received("NeoBeatEpisode"));
                    Assert.Empty(standIns.Received("Observation"));
                    Assert.Empty(standIns.Received("MoyoEpisode"));
                }
            }
        }

        [Fact]
        public void SignedOutNothingIsUploadedButOldUploadsArePurged()
        {
            using (var standIns = new UploadStandIns())
            {
                // The server is running, so anything not uploaded below is held back by the
                // signed-out state alone.
                standIns.StartServerAsync().Wait();
                using (var app = new StartedApp())
                {
                    ClearPendingData();
                    // This session is complete and not uploaded, so it would be sent if a user
                    // were signed in, and so would the Moyo episode linked to it.
                    DbSession waiting = InsertSession(complete: true);
                    InsertSession(complete: true, uploaded: true, start: DateTime.UtcNow.AddDays(-40));
                    InsertMoyoEpisode(waiting.Id);
                    var uploadManager = DependencyService.Get<UploadManager>();

                    // While signed out, both counting calls return 0 and the session upload
                    // returns null, and the server never creates its received folder.
                    Assert.Equal(0, uploadManager.StartUploadIfLoggedIn().Result);
                    Assert.Equal(0, uploadManager.UploadCompleteMoyoSessionsInBackgroundIfLoggedInAsync().Result);
                    Assert.Null(uploadManager.UploadCompleteSessionsInBackgroundIfLoggedInAsync().Result);
                    Assert.Empty(Directory.GetDirectories(standIns.DataDir, "received"));
                    // The 40-day-old uploaded session is purged even while signed out, and the
                    // waiting session is kept.
                    Assert.Equal(new[] { waiting.Id }, SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result.Select(s => s.Id));
                }
            }
        }

        [Fact]
        public void AFailedMoyoUploadStaysForNextTimeWhileTheRestGoOn()
        {
            using (var standIns = new UploadStandIns())
            using (var app = new StartedApp())
            {
                ClearPendingData();
                App.LoginAsync().Wait();
                // LoginAsync leaves no user while the server is down, yet the Moyo uploads below
                // still store bodies, so this test checks counts and server files rather than the
                // user.
                Assert.Null(App.LoggedInUser);
                InsertMoyoEpisode(Guid.NewGuid().ToString());
                InsertMoyoEpisode(Guid.NewGuid().ToString());
                // ClearPendingData marked older Moyo episodes as uploaded, so this list holds
                // exactly the two episodes just inserted.
                var episodes = MoyoSessionDatabaseProvider.Database.GetNotUploadedSessionsAsync().Result;
                // A directory at the path where the server saves the first episode's body,
                // received/MoyoEpisode/<id>.json, makes that one write fail while the other
                // episode is stored normally.
                string blocked = Path.Combine(standIns.DataDir, "received", "MoyoEpisode", episodes[0].Id + ".json");
                Directory.CreateDirectory(blocked);
                standIns.StartServerAsync().Wait();
                var uploadManager = DependencyService.Get<UploadManager>();

                // One of the two episodes goes through, and the blocked one remains in the
                // not-uploaded list.
                Assert.Equal(1, uploadManager.UploadCompleteMoyoSessionsInBackgroundIfLoggedInAsync().Result);
                Assert.Equal(new[] { episodes[0].Id }, MoyoSessionDatabaseProvider.Database.GetNotUploadedSessionsAsync().Result.Select(e => e.Id));

                // With the block removed, a second call sends only the remaining episode and
                // returns 1 again, and both ids are then on the server.
                Directory.Delete(blocked);
                Assert.Equal(1, uploadManager.UploadCompleteMoyoSessionsInBackgroundIfLoggedInAsync().Result);
                Assert.Equal(episodes.Select(e => e.Id).OrderBy(id => id), standIns.Received("MoyoEpisode"));
            }
        }

        /// <summary>
        /// The databases and the sign-in live as long as the process, so what earlier tests left
        /// waiting is removed or marked as sent first, and the user is signed out.
        /// </summary>
        private static void ClearPendingData()
        {
            foreach (DbSession session in SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync().Result)
            {
                // Sessions are deleted rather than marked, so the not-uploaded count and the purge
                // checks see only this test's sessions.
                SessionDatabaseProvider.Database.DeleteSession(new Guid(session.Id)).Wait();
            }
            // Episodes and Moyo episodes are marked uploaded instead of deleted, which takes them
            // off the not-uploaded lists.
            foreach (DbEpisode episode in SessionDatabaseProvider.Database.GetNotUploadedEpisodesAsync().Result)
            {
                SessionDatabaseProvider.Database.MarkEpisodeAsUploadedAsync(episode.Id).Wait();
            }
            foreach (DbMoyoEpisode episode in MoyoSessionDatabaseProvider.Database.GetNotUploadedSessionsAsync().Result)
            {
                MoyoSessionDatabaseProvider.Database.MarkSessionAsUploadedAsync(episode.Id).Wait();
            }
            // Links are deleted so that GetAllAsync().Single() in a test sees only that test's
            // link.
            foreach (DbMoyoSessionLivebornSession link in MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllAsync().Result)
            {
                MoyoSessionLivebornSessionDatabaseProvider.Database.DeleteSessionAsync(link.Id).Wait();
            }
            // The flag is reset so the NOT153 marking runs again; the history test expects it to
            // become true.
            App.Settings.HasMarkedPotentiallyFailedObservationsAsNotUploadedNOT153 = false;
            App.LogOut().Wait();
        }

        /// <summary>
        /// The complete flag decides only NewbornId, and a null NewbornId leaves the session
        /// missing info. Stop is 12 minutes after start, and start defaults to an hour ago; with
        /// start 40 days back, both times shift. A non-null episodeId links the NeoBeat episode and
        /// sets NeoBeapEpisodeDownloaded.
        /// </summary>
        private static DbSession InsertSession(bool complete, bool uploaded = false, DateTime? start = null, string episodeId = null)
        {
            var session = new DbSession
            {
                Id = Guid.NewGuid().ToString(),
                Start = start ?? DateTime.UtcNow.AddHours(-1),
                Stop = (start ?? DateTime.UtcNow.AddHours(-1)).AddMinutes(12),
                NewbornId = complete ? "NB-7" : null,
                Outcome = 1,
                Providers = 2,
                ObserverId = "OBS-1",
                IsUploaded = uploaded,
                NeoBeatEpisodeId = episodeId,
                NeoBeapEpisodeDownloaded = episodeId != null
            };
            SessionDatabaseProvider.Database.InsertSession(session).Wait();
            return session;
        }

        private static DbEpisode InsertEpisode()
        {
            // The episode holds an ECG payload of 40000 bytes and a length of 600; Created uses
            // local time, unlike the UTC times used for sessions.
            var episode = new DbEpisode { Id = Guid.NewGuid().ToString(), Created = DateTime.Now, ECGDataContentBase64 = Convert.ToBase64String(new byte[40000]), EpisodeLength = 600 };
            SessionDatabaseProvider.Database.InsertEpisode(episode).Wait();
            return episode;
        }

        private static DbMoyoEpisode InsertMoyoEpisode(string sessionId)
        {
            // Inserts the episode and a link row to sessionId marked as downloaded; sessionId need
            // not match a stored session, and some tests pass a random id.
            var episode = new DbMoyoEpisode
            {
                Id = Guid.NewGuid().ToString(), LivebornSessionId = sessionId, MoyoSerialNumber = "MY123456",
                EpisodeStartUTC = DateTime.UtcNow.AddHours(-1), UtilityDataContentBase64 = Convert.ToBase64String(new byte[3000])
            };
            MoyoSessionDatabaseProvider.Database.InsertSession(episode).Wait();
            MoyoSessionLivebornSessionDatabaseProvider.Database.InsertMoyoLivebornLinkAsync(new DbMoyoSessionLivebornSession
            {
                LivebornSessionId = sessionId, MoyoSessionId = episode.Id, MoyoSerialNumber = episode.MoyoSerialNumber, MoyoSessionDownloaded = true
            }).Wait();
            return episode;
        }

        /// <summary>
        /// Finds the frame that holds the login label; Single throws unless exactly one frame
        /// matches, and the label's visibility is not checked.
        /// </summary>
        private static View LoginFrame(SettingsHeader header) =>
            header.Descendants().OfType<Frame>().Single(f => f.Descendants().OfType<Label>().Any(l => l.Text == AppResources.SettingsLogin));

        /// <summary>
        /// Matches exact text and requires the label and its direct parent to be visible, without
        /// checking higher ancestors; it returns null when nothing matches, which the WaitUntil
        /// conditions rely on.
        /// </summary>
        private static Label VisibleLabel(Element root, string text) =>
            root.Descendants().OfType<Label>().FirstOrDefault(l => l.Text == text && l.IsVisible && ((VisualElement)l.Parent).IsVisible);

        /// <summary>
        /// Waits for a tappable view in the bottom menu at the given grid column and taps it, then
        /// waits until a page of the expected type is shown. For example, column 1 from the
        /// registration page gives the history page.
        /// </summary>
        private static Page TapMenu(StartedApp app, Page from, int column, Type expected)
        {
            View item = null;
            StartedApp.WaitUntil(() => (item = from.Descendants().OfType<BottomMenu>().SelectMany(m => m.Descendants()).OfType<View>()
                .FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Grid.GetColumn(v) == column)) != null);
            StartedApp.Tap(item);
            // Requiring a page other than the starting one keeps the wait going when the starting
            // page already has the expected type.
            StartedApp.WaitUntil(() => expected.IsInstanceOfType(app.Activity.ShownPage) && app.Activity.ShownPage != from);
            return app.Activity.ShownPage;
        }
    }
}
