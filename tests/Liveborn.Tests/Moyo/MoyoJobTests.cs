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
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.Moyo;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tests.History;
using Liveborn.Tests.Start;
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
                var lineModel = (MoyoSectionViewModel)line.BindingContext;

                GetData(line);

                var link = Assert.Single(await MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllSessionAsync(lineModel.LivebornSessionId.ToString()));
                Assert.True(link.MoyoSessionDownloaded);
                Assert.Equal("20261214_101000", link.MoyoSessionTimeStamp);
                var episode = (await MoyoSessionDatabaseProvider.Database.GetNotUploadedSessionsAsync()).Single(e => e.Id == link.MoyoSessionId);
                Assert.Equal("MY123456", episode.MoyoSerialNumber);

                // A line added by hand fetches an episode of the session's (clinical) type.
                File.Delete(Path.Combine(_storage, UsbDeviceMonitor.DeviceFileName));
                File.WriteAllText(Path.Combine(_storage, "20261214_113000.moy"), "MOYO EPISODE 1\nserial=MY123456\nstart=20261214_113000\nfhr=150 151\n");
                var added = AddLine(viewer, line);
                Looper.MainLooper.Send(() =>
                {
                    added.Descendants().OfType<Entry>().Single().Text = "MY123456";
                    added.Descendants().OfType<DatePicker>().Single().Date = new DateTime(2026, 12, 14);
                    added.Descendants().OfType<TimePicker>().Single().Time = new TimeSpan(11, 30, 0);
                });
                StartedApp.WaitUntil(() => !DependencyService.Get<IMoyoUsbManager>().GetDevices().Any());
                GetData(added);
                var links = await MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllSessionAsync(lineModel.LivebornSessionId.ToString());
                var fetched = (await MoyoSessionDatabaseProvider.Database.GetNotUploadedSessionsAsync()).Single(e => e.Id == links.Single(l => l.MoyoSessionTimeStamp == "20261214_113000").MoyoSessionId);
                Assert.Equal(1, fetched.SessionType);

                // A line added and deleted again leaves nothing behind.
                added = AddLine(viewer, line, added);
                StartedApp.Tap(added.Descendants().OfType<Label>().Single(l => l.GestureRecognizers.Any() && l.Text == Zalrevel.NeoBeat.Forms.Icon.Delete.Symbol.ToString()));
                StartedApp.Answer(AppResources.Yes);
                StartedApp.WaitUntil(() => viewer.Descendants().OfType<MoyoSectionLine>().Count() == 2);

                var save = viewer.Descendants().OfType<Button>().Single(b => b.Text == AppResources.ViewerSummarySave);
                Looper.MainLooper.Send(() => ((IButtonController)save).SendClicked());
                StartedApp.WaitUntil(() => app.Activity.ShownPage != viewer);
                Assert.Equal(2, (await MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllSessionAsync(lineModel.LivebornSessionId.ToString())).Count);

                // The history row shows the Moyo episode as downloaded.
                var list = HistoryJobTests.OpenHistory(app).Descendants().OfType<ListView>().Single();
                StartedApp.WaitUntil(() => (list.ItemsSource as IEnumerable<SessionHistoryListViewCellViewModel>)?
                    .SingleOrDefault(r => r.Id == lineModel.LivebornSessionId.ToString())?.MoyoEpisodeStatusImageSource == SessionHistoryListViewImages.MoyoGrey);
            }
        }

        /// <summary>
        /// Taps the line's "Get data", grants storage access if asked, plugs the Moyo in once the app
        /// waits for it (as the popup asks) and waits until the line shows the data downloaded.
        /// </summary>
        private void GetData(MoyoSectionLine line)
        {
            StartedApp.Tap(line.Descendants().OfType<Frame>().Single(f => f.Descendants().OfType<Label>().Any(l => l.Text == AppResources.GetData)));
            var manager = DependencyService.Get<IMoyoUsbManager>();
            var attachHandlers = typeof(MoyoUsbManager).GetField(nameof(MoyoUsbManager.UsbDeviceAttached), BindingFlags.Instance | BindingFlags.NonPublic);
            StartedApp.WaitUntil(() =>
            {
                AlertDialog.Open.LastOrDefault(d => d.Choices.Contains("Allow"))?.Click("Allow");
                return attachHandlers.GetValue(manager) != null;
            });
            File.WriteAllText(Path.Combine(_storage, UsbDeviceMonitor.DeviceFileName), "moyo=true\n");
            StartedApp.WaitUntil(() => ((MoyoSectionViewModel)line.BindingContext).MoyoDataDownloaded);
        }

        private static MoyoSectionLine AddLine(Page viewer, params MoyoSectionLine[] shown)
        {
            StartedApp.Tap(viewer.Descendants().OfType<StackLayout>().First(s => s.GestureRecognizers.Any()
                && s.Children.OfType<Label>().Any(l => l.Text == AppResources.AddEpisode)));
            MoyoSectionLine added = null;
            StartedApp.WaitUntil(() => (added = viewer.Descendants().OfType<MoyoSectionLine>().FirstOrDefault(l => !shown.Contains(l))) != null);
            return added;
        }
    }
}
