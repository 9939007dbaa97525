/*
 * Runs Moyo episode fetching end to end from the session viewer. Episode files and the device file
 * go into the folder named by MOYO_STANDIN_DIR. Writing UsbDeviceMonitor.DeviceFileName makes the
 * app see a Moyo attached, and deleting it makes the device list empty again. Each test reaches a
 * MoyoSectionLine, fills it with Fill and fetches with GetData. Results are checked in the link
 * and episode databases, the line view models, the transfer popup and the history list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Liveborn.Droid.DependencyService;
using Liveborn.Localization;
using Liveborn.Models.Db.LivebornMoyoLink;
using Liveborn.Models.Db.Moyo;
using Liveborn.Moyo;
using Liveborn.Tabs.SessionHistory;
using Liveborn.Tabs.SessionHistory.SessionViewer;
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer;
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.Moyo;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tests.History;
using Liveborn.Tests.Start;
using Liveborn.Tests.Upload;
using Liveborn.Upload;
using Xamarin.Forms;
using Xunit;
using Zalrevel.Moyo.Usb;

namespace Liveborn.Tests.Moyo
{
    [Collection("Start")]
    public class MoyoJobTests : IDisposable
    {
        private readonly string _storage = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "moyo-usb-" + Guid.NewGuid())).FullName;

        public MoyoJobTests()
        {
            // Set in the constructor, before any StartedApp, so the app reads this test's folder;
            // Dispose clears it again.
            Environment.SetEnvironmentVariable("MOYO_STANDIN_DIR", _storage);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MOYO_STANDIN_DIR", null);
            Directory.Delete(_storage, true);
        }

        [Fact]
        public async Task H7_AMoyoEpisodeIsFetchedOverUsbLinkedToTheSessionAndSavedOnce()
        {
            File.WriteAllText(Path.Combine(_storage, "20261214_101000.moy"), "MOYO EPISODE 1\nserial=MY123456\nstart=20261214_101000\nfhr=140 141 0 139\n");
            // The app is started with a session running and a Moyo serial and start time, so the
            // viewer shows a Moyo line once the session ends.
            using (var app = new StartedApp(("START_SESSION", true), ("MOYO_SN_KEY", "MY123456"), ("MOYO_START_TIME_KEY", "20261214_101530")))
            {
                App.Settings.TransferRawDataMoyo = true;
                var page = app.WaitForPage<SessionRegistrationPage>();
                StartedApp.WaitUntil(() => page.Descendants().OfType<BottomButtons>().Any());
                StartedApp.Tap(page.Descendants().OfType<BottomButtons>().Single().Descendants().OfType<Label>().Last(l => l.GestureRecognizers.Any()));
                StartedApp.Answer(AppResources.Yes);
                var viewer = app.WaitForPage<SessionViewerPage>();
                MoyoSectionLine line = null;
                StartedApp.WaitUntil(() => (line = viewer.Descendants().OfType<MoyoSectionLine>().FirstOrDefault()) != null);
                // LivebornSessionId is the key for every link lookup below.
                var lineModel = (MoyoSectionViewModel)line.BindingContext;

                GetData(line);

                var link = Assert.Single(await MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllSessionAsync(lineModel.LivebornSessionId.ToString()));
                Assert.True(link.MoyoSessionDownloaded);
                // The link ends up with the episode file's time stamp string, not the start time
                // the app was launched with.
                Assert.Equal("20261214_101000", link.MoyoSessionTimeStamp);
                var episode = (await MoyoSessionDatabaseProvider.Database.GetNotUploadedSessionsAsync()).Single(e => e.Id == link.MoyoSessionId);
                Assert.Equal("MY123456", episode.MoyoSerialNumber);

                // A line added by hand fetches an episode of the session's (clinical) type.
                File.Delete(Path.Combine(_storage, UsbDeviceMonitor.DeviceFileName));
                // The device file was deleted just before, so the next GetData sees a new attach;
                // the wait below checks the device list is empty first.
                File.WriteAllText(Path.Combine(_storage, "20261214_113000.moy"), "MOYO EPISODE 1\nserial=MY123456\nstart=20261214_113000\nfhr=150 151\n");
                var added = AddLine(viewer, line);
                Fill(added, new TimeSpan(11, 30, 0));
                StartedApp.WaitUntil(() => !DependencyService.Get<IMoyoUsbManager>().GetDevices().Any());
                GetData(added);
                var links = await MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllSessionAsync(lineModel.LivebornSessionId.ToString());
                var fetched = (await MoyoSessionDatabaseProvider.Database.GetNotUploadedSessionsAsync()).Single(e => e.Id == links.Single(l => l.MoyoSessionTimeStamp == "20261214_113000").MoyoSessionId);
                // The line was added by hand, and the stored episode has SessionType 1.
                Assert.Equal(1, fetched.SessionType);

                // A line added and deleted again leaves nothing behind.
                added = AddLine(viewer, line, added);
                // Passing both lines as shown makes AddLine return the third line, which is then
                // deleted with its delete glyph.
                StartedApp.Tap(added.Descendants().OfType<Label>().Single(l => l.GestureRecognizers.Any() && l.Text == Zalrevel.NeoBeat.Forms.Icon.Delete.Symbol.ToString()));
                StartedApp.Answer(AppResources.Yes);
                StartedApp.WaitUntil(() => viewer.Descendants().OfType<MoyoSectionLine>().Count() == 2);

                var save = viewer.Descendants().OfType<Button>().Single(b => b.Text == AppResources.ViewerSummarySave);
                Looper.MainLooper.Send(() => ((IButtonController)save).SendClicked());
                StartedApp.WaitUntil(() => app.Activity.ShownPage != viewer);
                // After saving, the session has two links; the deleted line added none.
                Assert.Equal(2, (await MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllSessionAsync(lineModel.LivebornSessionId.ToString())).Count);

                // The history row shows the Moyo episode as downloaded.
                var list = HistoryJobTests.OpenHistory(app).Descendants().OfType<ListView>().Single();
                // The session's history row shows the Moyo episode as downloaded with the grey
                // Moyo icon.
                StartedApp.WaitUntil(() => (list.ItemsSource as IEnumerable<SessionHistoryListViewCellViewModel>)?
                    .SingleOrDefault(r => r.Id == lineModel.LivebornSessionId.ToString())?.MoyoEpisodeStatusImageSource == SessionHistoryListViewImages.MoyoGrey);
            }
        }

        /// <summary>
        /// Checks that a fetch fails while the episode database is locked, shows the popup's
        /// failure message and leaves the line not downloaded, and that a retry after unplugging
        /// stores the episode.
        /// </summary>
        [Fact]
        public void H7_AnEpisodeThatCannotBeStoredEndsTheFetchWithTheFailureMessageAndTheNextFetchStoresIt()
        {
            File.WriteAllText(Path.Combine(_storage, "20261214_101000.moy"), "MOYO EPISODE 1\nserial=MY123456\nstart=20261214_101000\nfhr=140 141\n");
            using (var app = new StartedApp())
            {
                App.Settings.TransferRawDataMoyo = true;
                app.WaitForPage<SessionRegistrationPage>();
                var session = HistoryJobTests.Save(new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc), TimeSpan.FromMinutes(5), "H7" + Guid.NewGuid().ToString("N").Substring(0, 6));
                var viewer = HistoryJobTests.OpenFromList(app, HistoryJobTests.OpenHistory(app), session);
                var popup = viewer.Descendants().OfType<FileTransferPopup>().Single();
                var model = (FileTransferPopupViewModel)popup.BindingContext;
                var line = AddLine(viewer);
                Fill(line, new TimeSpan(10, 15, 0));

                // Another connection holds the episode database while the episode is copied, so storing it fails.
                var episodes = (SQLite.SQLiteAsyncConnection)typeof(MoyoSessionDatabase).GetField("_connection", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(MoyoSessionDatabaseProvider.Database);
                // The private _connection is read by reflection only for its file path. A second
                // connection then takes an exclusive lock so the app's write of the episode fails.
                // ROLLBACK releases the lock once the failure popup is shown.
                using (var holder = new SQLite.SQLiteConnection(episodes.DatabasePath))
                {
                    holder.Execute("BEGIN EXCLUSIVE");
                    // downloaded is false because this fetch is expected to fail and the line will
                    // never show the data.
                    GetData(line, downloaded: false);
                    StartedApp.WaitUntil(() => model.IsProgressPopupIsVisible && model.TitleText == "Transfer failed");
                    holder.Execute("ROLLBACK");
                }
                // UnexpectedError formatted with an empty string is the fixed text before the
                // error detail.
                Assert.StartsWith(string.Format(AppResources.UnexpectedError, ""), model.MessageText);
                Looper.MainLooper.Send(() => ((IButtonController)popup.Descendants().OfType<Button>().Single(b => b.Text == "Ok")).SendClicked());
                StartedApp.WaitUntil(() => !model.IsProgressPopupIsVisible);
                // After the popup closes with Ok, the line is still not downloaded.
                Assert.False(((MoyoSectionViewModel)line.BindingContext).MoyoDataDownloaded);

                // Unplugging and waiting for an empty device list lets GetData plug the Moyo in
                // again for the retry.
                File.Delete(Path.Combine(_storage, UsbDeviceMonitor.DeviceFileName));
                StartedApp.WaitUntil(() => !DependencyService.Get<IMoyoUsbManager>().GetDevices().Any());
                GetData(line);
                var link = Assert.Single(MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllSessionAsync(session.Id.ToString()).Result);
                Assert.Equal("20261214_101000", link.MoyoSessionTimeStamp);
            }
        }

        /// <summary>
        /// Checks that when a fetched episode is uploaded, only its own line is marked uploaded. A
        /// second line of the same Moyo, inserted as a link without an episode id, stays unmarked
        /// and editable.
        /// </summary>
        [Fact]
        public void H7_AnUploadMarksOnlyTheLineOfTheUploadedEpisodeNotAnotherLineOfTheSameMoyo()
        {
            File.WriteAllText(Path.Combine(_storage, "20261214_101000.moy"), "MOYO EPISODE 1\nserial=MY123456\nstart=20261214_101000\nfhr=140 141\n");
            using (var standIns = new UploadStandIns())
            {
                standIns.StartServerAsync().Wait();
                using (var app = new StartedApp())
                {
                    // Logging out first keeps the fetched episode from being uploaded until the
                    // test signs in.
                    App.LogOut().Wait();
                    App.Settings.TransferRawDataMoyo = true;
                    app.WaitForPage<SessionRegistrationPage>();
                    var session = HistoryJobTests.Save(new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc), TimeSpan.FromMinutes(5), "H7" + Guid.NewGuid().ToString("N").Substring(0, 6));
                    // A second episode of the same Moyo, saved earlier and not fetched yet.
                    MoyoSessionLivebornSessionDatabaseProvider.Database.InsertMoyoLivebornLinkAsync(new DbMoyoSessionLivebornSession
                    {
                        LivebornSessionId = session.Id.ToString(), MoyoSerialNumber = "MY123456", MoyoSessionTimeStamp = "20261214_113000"
                    }).Wait();
                    // The inserted link makes the viewer show the waiting line first; the line for
                    // the episode is added next to it.
                    var viewer = HistoryJobTests.OpenFromList(app, HistoryJobTests.OpenHistory(app), session);
                    MoyoSectionLine waiting = null;
                    StartedApp.WaitUntil(() => (waiting = viewer.Descendants().OfType<MoyoSectionLine>().FirstOrDefault()) != null);
                    var fetched = AddLine(viewer, waiting);
                    Fill(fetched, new TimeSpan(10, 15, 0));
                    GetData(fetched);

                    // Signed in later, the background upload sends the fetched episode.
                    App.LoginAsync().Wait();
                    // Poll drives the upload from the test thread until the server has received a
                    // MoyoEpisode, or the manager reports one upload done; its .Result would block
                    // the main thread.
                    HistoryJobTests.Poll(() => standIns.Received("MoyoEpisode").Any()
                        || DependencyService.Get<UploadManager>().UploadCompleteMoyoSessionsInBackgroundIfLoggedInAsync().Result > 0);
                    StartedApp.WaitUntil(() => ((MoyoSectionViewModel)fetched.BindingContext).IsUploaded);
                    var waitingModel = (MoyoSectionViewModel)waiting.BindingContext;
                    Assert.False(waitingModel.IsUploaded);
                    Assert.True(waitingModel.InputEnabled);
                }
            }
        }

        /// <summary>
        /// Types the Moyo MY123456 and 14 December 2026 at this time into the line.
        /// </summary>
        private static void Fill(MoyoSectionLine line, TimeSpan time)
        {
            Looper.MainLooper.Send(() =>
            {
                // Each line has exactly one entry, date picker and time picker; Single fails if
                // that changes.
                line.Descendants().OfType<Entry>().Single().Text = "MY123456";
                line.Descendants().OfType<DatePicker>().Single().Date = new DateTime(2026, 12, 14);
                line.Descendants().OfType<TimePicker>().Single().Time = time;
            });
        }

        /// <summary>
        /// Taps the line's "Get data", grants storage access if asked, plugs the Moyo in once the app
        /// waits for it (as the popup asks) and, unless told not to, waits until the line shows the data downloaded.
        /// </summary>
        private void GetData(MoyoSectionLine line, bool downloaded = true)
        {
            // The Frame holding the Get data label is the tappable part of the line.
            StartedApp.Tap(line.Descendants().OfType<Frame>().Single(f => f.Descendants().OfType<Label>().Any(l => l.Text == AppResources.GetData)));
            var manager = DependencyService.Get<IMoyoUsbManager>();
            // UsbDeviceAttached is read by reflection as a field: it is non-null once the app has
            // subscribed, meaning it is waiting for a device.
            var attachHandlers = typeof(MoyoUsbManager).GetField(nameof(MoyoUsbManager.UsbDeviceAttached), BindingFlags.Instance | BindingFlags.NonPublic);
            StartedApp.WaitUntil(() =>
            {
                AlertDialog.Open.LastOrDefault(d => d.Choices.Contains("Allow"))?.Click("Allow");
                // The loop also answers any storage-access dialog with Allow, since the app may
                // ask before it waits for the device.
                return attachHandlers.GetValue(manager) != null;
            });
            // Written only after a handler exists, so the app is already listening when the Moyo
            // appears.
            File.WriteAllText(Path.Combine(_storage, UsbDeviceMonitor.DeviceFileName), "moyo=true\n");
            StartedApp.WaitUntil(() => !downloaded || ((MoyoSectionViewModel)line.BindingContext).MoyoDataDownloaded);
        }

        private static MoyoSectionLine AddLine(Page viewer, params MoyoSectionLine[] shown)
        {
            StartedApp.Tap(viewer.Descendants().OfType<StackLayout>().First(s => s.GestureRecognizers.Any()
                && s.Children.OfType<Label>().Any(l => l.Text == AppResources.AddEpisode)));
            MoyoSectionLine added = null;
            // The new line is the first one not among those passed in; with none passed, it is
            // simply the first line.
            StartedApp.WaitUntil(() => (added = viewer.Descendants().OfType<MoyoSectionLine>().FirstOrDefault(l => !shown.Contains(l))) != null);
            return added;
        }
    }
}
