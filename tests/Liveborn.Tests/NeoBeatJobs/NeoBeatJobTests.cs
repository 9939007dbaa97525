/*
 * Drives the app's monitor-list and data-download jobs end to end through its UI, against monitors
 * described as JSON files in a fresh temporary folder. Each test instance creates that folder and
 * points NEOBEAT_STANDIN_DIR at it in the constructor; Dispose clears the variable and deletes the
 * folder, so the monitors Monitor writes exist only for that test. Tests start the app with
 * StartedApp, reach screens by tapping controls found in the visual tree, and poll with
 * StartedApp.WaitUntil. They then check settings, the session database and, for downloads, what
 * the upload server received. Small helpers find cells, buttons and dialogs and grant the location
 * permission when it is asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Widget;
using Liveborn.Localization;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer;
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.NeoBeat;
using Liveborn.Tabs.SessionRegistration;
using Liveborn.Tabs.Settings;
using Liveborn.Tabs.Settings.NeoBeat;
using Liveborn.Tests.NeoBeat;
using Liveborn.Tests.Start;
using Xamarin.Forms;
using Xunit;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using ListView = Xamarin.Forms.ListView;

namespace Liveborn.Tests.NeoBeatJobs
{
    /// <summary>
    /// The NeoBeat jobs of the app (S4, H6) from MainActivity, against monitors described to the
    /// stand-in in a fresh NEOBEAT_STANDIN_DIR.
    /// </summary>
    [Collection("Start")]
    public class NeoBeatJobTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each test instance its own folder; creating it in the field
        /// initializer lets the constructor publish its path.
        /// </summary>
        private readonly string _monitors = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "monitors-" + Guid.NewGuid())).FullName;

        public NeoBeatJobTests()
        {
            // Set before any StartedApp is created, so the app sees only the monitors this test
            // writes.
            Environment.SetEnvironmentVariable("NEOBEAT_STANDIN_DIR", _monitors);
        }

        public void Dispose()
        {
            // The variable is cleared before the folder goes, so nothing later is pointed at a
            // deleted path; the recursive delete also removes the "home" folder some tests create
            // inside it.
            Environment.SetEnvironmentVariable("NEOBEAT_STANDIN_DIR", null);
            Directory.Delete(_monitors, true);
        }

        /// <summary>
        /// Writes serial.json with a fixed firmware and an RSSI of -55. `more` is raw JSON spliced
        /// in just before the closing brace, so it must start with a comma: ",\"heartRate\":131"
        /// gives {...,"rssi":-55,"heartRate":131}. Writing the same serial again replaces the
        /// monitor's description while the app runs.
        /// </summary>
        private void Monitor(string serial, string mode, string more = "")
        {
            File.WriteAllText(Path.Combine(_monitors, serial + ".json"),
                $"{{\"serialNumber\":\"{serial}\",\"mode\":\"{mode}\",\"firmware\":\"1.2.7.0\",\"rssi\":-55{more}}}");
        }

        [Fact]
        public void S4_ListShowsLinkedAndNearbyMonitorsLinksRenamesUnlinksForgetsAndRefreshesADayOldClock()
        {
            // Two days back in ticks; NB410001's stored link time rising above this is the sign
            // that the list refreshed it.
            var old = DateTime.Now.AddDays(-2).Ticks;
            // NB410001 and NB410004 are in Off mode, which the assertions below expect to show as
            // on the charger. NB410003 is in Normal mode with a heart rate. NB410002 gets no file,
            // so it can only be linked and out of range.
            Monitor("NB410001", "Off", ",\"clockOffsetSeconds\":-600");
            Monitor("NB410003", "Normal", ",\"heartRate\":131,\"signalQuality\":\"Good\"");
            Monitor("NB410004", "Off", ",\"clockOffsetSeconds\":-3600,\"liveStreaming\":false");
            using (var app = new StartedApp())
            {
                // Only NB410001 and NB410002 start linked, both with the two-day-old time.
                App.Settings.BondedNeoBeats = new Dictionary<string, long> { { "NB410001", old }, { "NB410002", old } };
                var page = OpenNeoBeatList(app);
                // Row returns null once a serial has left the list, which is how forgetting is
                // checked further down.
                var rows = (IEnumerable<NeoBeatViewModel>)page.Descendants().OfType<ListView>().Single().ItemsSource;
                NeoBeatViewModel Row(string serial) => rows.FirstOrDefault(r => r.SerialNumber == serial);

                // Waits for three things: both nearby monitors found, NB410001 seen on the
                // charger, and its link time refreshed past `old`.
                StartedApp.WaitUntil(() => Row("NB410003")?.DiscoveredNeobeat?.HeartRate == 131 && Row("NB410004") != null
                    && Row("NB410001")?.IsOnCharger == true && App.Settings.BondedNeoBeats["NB410001"] > old);
                Assert.True(Row("NB410002").IsLinkedNotInRange && Row("NB410002").NotInRangeAndNotOnCharger && Row("NB410002").HasBeenLinked);
                Assert.True(Row("NB410003").IsInRangeAndNotOnCharger && Row("NB410003").DiscoveredNeobeat.HasHeartBeat && !Row("NB410003").HasBeenLinked);
                Assert.Equal(-55, Row("NB410003").DiscoveredNeobeat.Rssi);
                // The nearby monitor's cell shows its heart rate as text and its icon.
                var nearby = Cell(page, Row("NB410003"));
                Assert.True(nearby.HeartRateLabel.IsVisible && nearby.HeartRateLabel.Text == "131" && nearby.NeoBeatIcon.NeoImage.IsVisible);
                Assert.True(Row("NB410004").IsOnCharger && !Row("NB410004").HasBeenLinked);

                // This cell is reused for linking, renaming and unlinking NB410004.
                var cell = Cell(page, Row("NB410004"));
                // The row's link state, which the screen shows, changes on the main thread only.
                var connectingSetOnMainThread = new List<bool>();
                // Each IsConnecting change records whether it ran on the main looper. The lock is
                // taken because the handler runs on whatever thread raises the change.
                Row("NB410004").PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(NeoBeatViewModel.IsConnecting))
                        lock (connectingSetOnMainThread) connectingSetOnMainThread.Add(Looper.MainLooper.IsCurrentThread);
                };
                // Tapping the link status of an unlinked monitor on the charger links it. The wait
                // covers the row, its connecting state and the stored bond.
                StartedApp.Tap(cell.NeoBeatLinkedStatusClickable);
                StartedApp.WaitUntil(() => Row("NB410004").HasBeenLinked && !Row("NB410004").IsConnecting && App.Settings.HasNeoBeatBeenBonded("NB410004"));
                // Exactly two changes are expected, connecting on and then off, both on the main
                // thread.
                lock (connectingSetOnMainThread) Assert.Equal(new[] { true, true }, connectingSetOnMainThread);
                // NB410003 is in Normal mode; after OK is answered on the dialog, it is still not
                // bonded.
                StartedApp.Tap(Cell(page, Row("NB410003")).NeoBeatLinkedStatusClickable);
                StartedApp.Answer(AppResources.OK);
                Assert.False(App.Settings.HasNeoBeatBeenBonded("NB410003"));

                // The alias is trimmed, so "  Crib 4 " is stored and shown as "Crib 4".
                Rename(cell, "  Crib 4 ");
                StartedApp.WaitUntil(() => Row("NB410004").Alias == "Crib 4");
                Assert.Equal("Crib 4", App.Settings.GetAlias("NB410004"));
                // An alias of only whitespace clears the alias instead of storing a blank.
                Rename(cell, " ");
                StartedApp.WaitUntil(() => Row("NB410004").AliasIsNotSet);
                Assert.Null(App.Settings.GetAlias("NB410004"));

                // A second tap on a linked monitor's status unlinks it.
                StartedApp.Tap(cell.NeoBeatLinkedStatusClickable);
                StartedApp.WaitUntil(() => !Row("NB410004").HasBeenLinked);
                // NB410002 is linked but has no description file. Tapping its status removes both
                // its row and its bond, leaving only NB410001 bonded.
                StartedApp.Tap(Cell(page, Row("NB410002")).NeoBeatLinkedStatusClickable);
                StartedApp.WaitUntil(() => Row("NB410002") == null);
                Assert.Equal(new[] { "NB410001" }, App.Settings.BondedNeoBeats.Keys);
            }
            // What linking and the daily refresh wrote into the monitors.
            foreach (var serial in new[] { "NB410001", "NB410004" })
            {
                // The app has been disposed here, so each monitor is connected directly to read
                // what the app wrote. The test method is synchronous, hence Result and Wait.
                var monitor = new ChargingNeoBeat(MonitorFolder.DiscoverAsync(serial).Result);
                monitor.ConnectAndSetupCommandCharacteristicsAsync().Wait();
                var clock = BLECommand.SendCommandAsync<DateTime>(ConfigCommands.GetRTCDateTime, monitor).Result;
                // NB410001 started with a -600-second clock offset and NB410004 with -3600; both
                // must now be within 5 seconds of local time.
                Assert.True(Math.Abs((clock - DateTime.Now).TotalSeconds) < 5, $"{serial} clock {clock}");
                // NB410004 was described with liveStreaming false, so true here shows that linking
                // turned it on.
                Assert.True(BLECommand.SendCommandAsync<bool>(ConfigCommands.GetLiveStreamingEnabled, monitor, monitor.FirmwareVersion).Result);
                monitor.Disconnect();
            }
        }

        [Fact]
        public void H6_GetDataDownloadsTheEpisodeNearestTheSessionStartIntoTheSessionWithProgressAndKeepsItUploaded()
        {
            var start = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc);
            // Casting to byte wraps, so the 20000 bytes run 0..255 over and over.
            var ecg = Convert.ToBase64String(Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray());
            // One episode an hour before the session start and one 20 seconds after; the second is
            // the nearer one and must be chosen.
            Monitor("NB420001", "Off", ",\"episodes\":[" + Episode(start.AddHours(-1), ecg) + "," + Episode(start.AddSeconds(20), ecg) + "]");
            // The upload server records what the app posts, which Received reads later by kind.
            using (var standIns = new Upload.UploadStandIns())
            {
                standIns.StartServerAsync().Wait();
                using (var app = new StartedApp())
                {
                    App.LogOut().Wait();
                    App.LoginAsync().Wait();
                    App.Settings.TransferRawDataNeoBeat = true;
                    // A short random suffix keeps the session's name unique. The session is saved
                    // as uploaded and tied to the monitor's serial.
                    var session = History.HistoryJobTests.Save(start, TimeSpan.FromMinutes(5), "H6" + Guid.NewGuid().ToString("N").Substring(0, 6),
                        uploaded: true, fill: s => s.NeoBeatSerialNo = "NB420001");
                    var viewer = History.HistoryJobTests.OpenFromList(app, History.HistoryJobTests.OpenHistory(app), session);
                    var popup = viewer.Descendants().OfType<FileTransferPopup>().Single();
                    var model = (FileTransferPopupViewModel)popup.BindingContext;
                    // Titles and remaining-time texts are collected in the order they are raised,
                    // so their sequence can be checked.
                    var shown = new List<string>();
                    model.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(model.TitleText) || e.PropertyName == nameof(model.TimeRemainingFormatted))
                            shown.Add(e.PropertyName == nameof(model.TitleText) ? model.TitleText : model.TimeRemainingFormatted);
                    };

                    StartedApp.Tap(GetData(viewer));
                    // Returns once the popup shows, or once the permission prompt has been
                    // answered.
                    AllowBluetooth(() => model.IsProgressPopupIsVisible);
                    // Done when the popup has closed and an Observation mentioning the session id
                    // has reached the server.
                    StartedApp.WaitUntil(() => !model.IsProgressPopupIsVisible && standIns.Received("Observation").Contains(session.Id.ToString()));
                    // The section saves the row once more after the upload; give it time to do so.
                    System.Threading.Thread.Sleep(1000);
                    var row = SessionDatabaseProvider.Database.GetSessionAsync(session.Id.ToString()).Result;
                    // The row must be uploaded and have its episode both downloaded and uploaded.
                    Assert.True(row.IsUploaded && row.NeoBeapEpisodeDownloaded && row.NeoBeapEpisodeUploaded);
                    var episode = SessionDatabaseProvider.Database.GetEpisodeAsync(row.NeoBeatEpisodeId).Result;
                    Assert.Equal(session.Id.ToString(), episode.LivebornSessionId);
                    // The stored timestamp is that of the episode 20 seconds after the start, not
                    // the one an hour before.
                    Assert.Equal(TimestampParser.GetTimestampFromDateTime(start.AddSeconds(20)), episode.TimeStamp);
                    Assert.Contains(row.NeoBeatEpisodeId, standIns.Received("NeoBeatEpisode"));
                    // The first title shown asks for the monitor to be placed on the charging
                    // stand.
                    Assert.StartsWith("Please place NeoBeat NB420001", shown.First());
                    var found = shown.IndexOf("Episode 2026-12-14 08:00:20 found");
                    // "found > 0" means the found title came after the first one; "00:00"
                    // remaining must come later still. On failure the message lists everything
                    // shown.
                    Assert.True(found > 0 && shown.IndexOf(string.Format(AppResources.FirmwareTimeRemaining, "00:00")) > found, string.Join(" | ", shown));
                }
            }
        }

        [Fact]
        public void H6_CancelWhileAwaitingTheMonitorEndsQuietlyAndAFarEpisodeEndsInTheNotCloseEnoughMessage()
        {
            var start = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc);
            using (var app = new StartedApp())
            {
                App.Settings.TransferRawDataNeoBeat = true;
                // No monitor is described yet, so the first Get Data can only wait for the
                // monitor.
                var session = History.HistoryJobTests.Save(start, TimeSpan.FromMinutes(5), "H6" + Guid.NewGuid().ToString("N").Substring(0, 6),
                    fill: s => s.NeoBeatSerialNo = "NB430001");
                var viewer = History.HistoryJobTests.OpenFromList(app, History.HistoryJobTests.OpenHistory(app), session);
                var popup = viewer.Descendants().OfType<FileTransferPopup>().Single();
                var model = (FileTransferPopupViewModel)popup.BindingContext;

                StartedApp.Tap(GetData(viewer));
                AllowBluetooth(() => model.IsProgressPopupIsVisible);
                StartedApp.WaitUntil(() => model.IsProgressPopupIsVisible && model.TitleText == "Please place NeoBeat NB430001 on the charging stand");
                // Cancel is pressed while the popup is still waiting for the monitor.
                Click(popup, "Cancel");
                StartedApp.WaitUntil(() => !model.IsProgressPopupIsVisible);
                // The monitor appears only after the cancel. The one-second pause then checks that
                // the cancelled wait does not reopen the popup.
                Monitor("NB430001", "Off", ",\"episodes\":[" + Episode(start.AddHours(-1), null) + "]");
                System.Threading.Thread.Sleep(1000);
                Assert.False(model.IsProgressPopupIsVisible);

                // The only episode is an hour before the start and has a null ECG, so this attempt
                // ends in a failure message.
                StartedApp.Tap(GetData(viewer));
                StartedApp.WaitUntil(() => model.IsProgressPopupIsVisible && model.TitleText == "Transfer failed");
                // 3590 is the gap in seconds between start-10s and start-1h. The episode time is
                // shown shifted by the session's UtcOffset minutes, while the session time is
                // shown as local time.
                Assert.Equal(string.Format(AppResources.NeoBeatFileTransferFileNotCloseEnough, start.AddSeconds(-10).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    3590, start.AddHours(-1).AddMinutes(session.UtcOffset).ToString("yyyy-MM-dd HH:mm:ss"), 1, 120), model.MessageText);
                Click(popup, "Ok");
                StartedApp.WaitUntil(() => !model.IsProgressPopupIsVisible);
                // After the failure, nothing is linked to the session.
                var row = SessionDatabaseProvider.Database.GetSessionAsync(session.Id.ToString()).Result;
                Assert.False(row.NeoBeapEpisodeDownloaded);
                Assert.Null(row.NeoBeatEpisodeId);
            }
        }

        [Fact]
        public void H6_CancelDuringTheWaitAfterADamagedDownloadThenGetDataAgainStoresTheEpisodeWithTheSession()
        {
            var start = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc);
            var ecg = Convert.ToBase64String(Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray());
            // The monitor is described with corruptTransfers set to 2. The test waits for the
            // app's "Failed previous attempt" log line before cancelling.
            Monitor("NB450001", "Off", ",\"corruptTransfers\":2,\"episodes\":[" + Episode(start.AddSeconds(20), ecg) + "]");
            // Console output is captured so the commands the app logs can be counted.
            var console = Console.Out;
            var written = new StringWriter();
            // The synchronized wrapper locks on itself for each write. Taking lock(log) while
            // reading `written` keeps each read from overlapping a write made on another thread.
            var log = TextWriter.Synchronized(written);
            Console.SetOut(log);
            try
            {
                using (var app = new StartedApp())
                {
                    App.Settings.TransferRawDataNeoBeat = true;
                    var session = History.HistoryJobTests.Save(start, TimeSpan.FromMinutes(5), "H6" + Guid.NewGuid().ToString("N").Substring(0, 6),
                        fill: s => s.NeoBeatSerialNo = "NB450001");
                    var viewer = History.HistoryJobTests.OpenFromList(app, History.HistoryJobTests.OpenHistory(app), session);
                    var popup = viewer.Descendants().OfType<FileTransferPopup>().Single();
                    var model = (FileTransferPopupViewModel)popup.BindingContext;

                    StartedApp.Tap(GetData(viewer));
                    AllowBluetooth(() => model.IsProgressPopupIsVisible);
                    // Cancel is pressed only once a failed attempt has been logged, so it lands in
                    // the wait between attempts.
                    StartedApp.WaitUntil(() => { lock (log) return written.ToString().Contains("Failed previous attempt"); });
                    Click(popup, "Cancel");
                    StartedApp.WaitUntil(() => !model.IsProgressPopupIsVisible);
                    int cancelled;
                    // The log length at the cancel marks where counting starts, so only commands
                    // sent after the cancel are counted.
                    lock (log) cancelled = written.GetStringBuilder().Length;
                    StartedApp.Tap(GetData(viewer));

                    StartedApp.WaitUntil(() => SessionDatabaseProvider.Database.GetSessionAsync(session.Id.ToString()).Result.NeoBeapEpisodeDownloaded);
                    // The cancelled download sends nothing more: only the new one's two attempts follow.
                    System.Threading.Thread.Sleep(2000);
                    // Splitting on a text that occurs twice gives three pieces, so Length - 1
                    // counts the occurrences: here exactly 2.
                    lock (log) Assert.Equal(2, written.ToString().Substring(cancelled).Split("Running command: Set file data transfer parameters").Length - 1);
                    var row = SessionDatabaseProvider.Database.GetSessionAsync(session.Id.ToString()).Result;
                    // Exactly one not-yet-uploaded episode belongs to this session, and the
                    // session row points at it.
                    var episode = Assert.Single(SessionDatabaseProvider.Database.GetNotUploadedEpisodesAsync().Result, e => e.LivebornSessionId == row.Id);
                    Assert.Equal(row.NeoBeatEpisodeId, episode.Id);
                    Assert.False(model.IsProgressPopupIsVisible);
                }
            }
            finally
            {
                // Restored in finally so that a failed assertion does not leave Console writing
                // into this test's buffer.
                Console.SetOut(console);
            }
        }

        [Fact]
        public void TheNearestEpisodeWithinTheLimitIsTakenTheLimitIncluded()
        {
            // HOME is pointed into the test folder for the duration and restored in finally. The
            // folder is removed with the rest when the test ends.
            var home = Directory.CreateDirectory(Path.Combine(_monitors, "home")).FullName;
            var previousHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                var start = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc);
                // The offsets from the start are -3600, 90, -60 and 60 seconds. Only -60 and 60
                // reach the smallest gap of 60 seconds.
                var files = new[] { -3600, 90, -60, 60 }.Select(s => Listed(start.AddSeconds(s))).ToList();
                var nearest = NeoBeatEpisodeTimeCalculator.GetNearestFile(files, start, 0);
                // Of the two 60-second ties, the file at -60 is returned; it is both earlier in
                // time and earlier in the list.
                Assert.Same(files[2], nearest.FileInfo);
                Assert.Equal(60, nearest.TimeDifferenceInSeconds);
                // The same result answers differently after the setting changes, so NearEnough
                // reads the limit each time. A gap equal to the limit counts as near enough: 60
                // passes at 60 and fails at 59.
                App.Settings.NeoBeatMaxTimeDeviationSeconds = 60;
                Assert.True(nearest.NearEnough);
                App.Settings.NeoBeatMaxTimeDeviationSeconds = 59;
                Assert.False(nearest.NearEnough);
                // An empty file list gives a result that is not near enough, without throwing.
                Assert.False(NeoBeatEpisodeTimeCalculator.GetNearestFile(new List<Zalrevel.NeoBeat.Files.FileInfo>(), start, 0).NearEnough);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", previousHome);
            }
        }

        [Fact]
        public void AMonitorInFirmwareUpdateModeGetsNoRowAndTheListKeepsFollowingTheOthers()
        {
            // This monitor advertises the name "NeoBeat Dfu" and must produce no row. The other
            // monitor is rewritten with a new heart rate to show the list keeps updating.
            Monitor("NB410005", "Off", ",\"name\":\"NeoBeat Dfu\"");
            Monitor("NB410006", "Normal", ",\"heartRate\":120");
            using (var app = new StartedApp())
            {
                var page = OpenNeoBeatList(app);
                var rows = (IEnumerable<NeoBeatViewModel>)page.Descendants().OfType<ListView>().Single().ItemsSource;
                StartedApp.WaitUntil(() => rows.Any(r => r.SerialNumber == "NB410006"));
                Monitor("NB410006", "Normal", ",\"heartRate\":99");
                StartedApp.WaitUntil(() => rows.First(r => r.SerialNumber == "NB410006").DiscoveredNeobeat.HeartRate == 99);
                // A row with no serial would be the firmware-update monitor slipping into the
                // list.
                Assert.DoesNotContain(rows, r => r.SerialNumber == null);
            }
        }

        [Fact]
        public void S4_AfterAnotherPageWasInFrontTheListFollowsTheMonitorsAgain()
        {
            Monitor("NB410007", "Normal", ",\"heartRate\":120");
            using (var app = new StartedApp())
            {
                var page = OpenNeoBeatList(app);
                var rows = (IEnumerable<NeoBeatViewModel>)page.Descendants().OfType<ListView>().Single().ItemsSource;
                StartedApp.WaitUntil(() => rows.Any(r => r.SerialNumber == "NB410007"));
                // Pushing and popping run on the main looper. After the pop the list page is in
                // front again, and a monitor written only after that must still appear.
                Looper.MainLooper.Send(() => page.Navigation.PushAsync(new ContentPage(), false));
                StartedApp.WaitUntil(() => app.Activity.ShownPage != page);
                Looper.MainLooper.Send(() => page.Navigation.PopAsync(false));
                StartedApp.WaitUntil(() => app.Activity.ShownPage == page);

                Monitor("NB410008", "Normal", ",\"heartRate\":110");
                // The permission prompt may come back when the page returns, so it is answered if
                // shown.
                AllowBluetooth(() => rows.Any(r => r.SerialNumber == "NB410008"));
                StartedApp.WaitUntil(() => rows.Any(r => r.SerialNumber == "NB410008"));
            }
        }

        [Fact]
        public void LinksAndAliasesAreKeptAcrossARestartAndABlankAliasClearsIt()
        {
            var home = Directory.CreateDirectory(Path.Combine(_monitors, "home")).FullName;
            var previousHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                // NB440001 is bonded and then removed, leaving only NB440002. The whitespace alias
                // clears NB440003's "Crib 3".
                var before = new LivebornSettings();
                before.MarkNeoBeatAsHasBonded("NB440001");
                before.MarkNeoBeatAsHasBonded("NB440002");
                before.RemoveBondedNeoBeat("NB440001");
                before.SetAlias("NB440002", "Crib 2");
                before.SetAlias("NB440003", "Crib 3");
                before.SetAlias("NB440003", "  ");

                // A new instance reads only what the first one stored, as after a restart.
                var after = new LivebornSettings();
                Assert.Equal(new[] { "NB440002" }, after.BondedNeoBeats.Keys);
                // The stored value is the bond time in ticks, which must fall within the last
                // minute.
                Assert.InRange(new DateTime(after.BondedNeoBeats["NB440002"]), DateTime.Now.AddMinutes(-1), DateTime.Now);
                Assert.Equal("Crib 2", after.GetAlias("NB440002"));
                Assert.Null(after.GetAlias("NB440003"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", previousHome);
            }
        }

        /// <summary>
        /// A file as the monitor lists it, starting at this time.
        /// </summary>
        private static Zalrevel.NeoBeat.Files.FileInfo Listed(DateTime start)
        {
            var reply = new byte[20];
            BitConverter.GetBytes(TimestampParser.GetTimestampFromDateTime(start)).CopyTo(reply, 3);
            return Zalrevel.NeoBeat.Files.FileInfo.Parse(reply, new Version(1, 2, 7, 0));
        }

        /// <summary>
        /// Clicks the popup button showing this text.
        /// </summary>
        private static void Click(FileTransferPopup popup, string text)
        {
            Button button = null;
            // Polls until a button with exactly this text exists and is enabled, so a disabled or
            // not-yet-built button is never clicked.
            StartedApp.WaitUntil(() => (button = popup.Descendants().OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsEnabled)) != null);
            // The click is sent on the main looper, where the popup's handlers expect to run.
            Looper.MainLooper.Send(() => ((IButtonController)button).SendClicked());
        }

        /// <summary>
        /// Builds one episode's JSON with the start in round-trip "o" format, one heart-rate sample
        /// and fixed other fields. A null ecg is written as JSON null rather than as a string.
        /// </summary>
        private static string Episode(DateTime start, string ecg) =>
            $"{{\"start\":\"{start:o}\",\"lengthSeconds\":300,\"patientSeconds\":240,\"batteryVoltage\":3950,\"postResult\":0,\"heartRate\":[{{\"timeStamp\":0,\"heartRate\":120,\"signalQuality\":2}}],\"ecg\":{(ecg == null ? "null" : "\"" + ecg + "\"")}}}";

        /// <summary>
        /// The "get data" button of the viewer's NeoBeat section.
        /// </summary>
        private static Frame GetData(Page viewer)
        {
            Frame frame = null;
            // The first Frame carrying a gesture recognizer inside the NeoBeatSection. The wait
            // covers the section not being built yet.
            StartedApp.WaitUntil(() => (frame = viewer.Descendants().OfType<NeoBeatSection>().SingleOrDefault()?.Descendants().OfType<Frame>()
                .FirstOrDefault(f => f.GestureRecognizers.Any())) != null);
            return frame;
        }

        /// <summary>
        /// The row's cell as the list makes it for the screen.
        /// </summary>
        private static NeobeatViewCell Cell(NeoBeatsPage page, NeoBeatViewModel row)
        {
            NeobeatViewCell cell = null;
            var list = page.Descendants().OfType<ListView>().Single();
            // Templated cells are read on the main looper, at the row's index in ItemsSource; the
            // row must still be in the list.
            Looper.MainLooper.Send(() => cell = (NeobeatViewCell)((ITemplatedItemsView<Cell>)list).TemplatedItems[
                ((IList<NeoBeatViewModel>)list.ItemsSource).IndexOf(row)]);
            return cell;
        }

        /// <summary>
        /// Taps the pencil, types the text into the input dialog and saves it.
        /// </summary>
        private static void Rename(NeobeatViewCell cell, string text)
        {
            StartedApp.Tap(cell.EditAliasIcon);
            AlertDialog dialog = null;
            // The newest open dialog titled for changing the alias is used, since earlier dialogs
            // may still be listed as open.
            StartedApp.WaitUntil(() => (dialog = AlertDialog.Open.LastOrDefault(d => d.Title == AppResources.SettingsChangeAlias)) != null);
            // The text is set on the main looper before Save is clicked.
            Looper.MainLooper.Send(() => ((EditText)dialog.View).Text = text);
            dialog.Click(AppResources.Save);
        }

        private static NeoBeatsPage OpenNeoBeatList(StartedApp app)
        {
            var home = app.WaitForPage<SessionRegistrationPage>();
            View item = null;
            // The settings entry is the tappable view in column 2 of the bottom menu.
            StartedApp.WaitUntil(() => (item = home.Descendants().OfType<BottomMenu>().SelectMany(m => m.Descendants()).OfType<View>()
                .FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Grid.GetColumn(v) == 2)) != null);
            StartedApp.Tap(item);
            var settings = app.WaitForPage<SettingsPage>();
            // Taps the section that holds the NeoBeat page option.
            StartedApp.Tap(settings.Descendants().OfType<SectionContainer>().Single(s => s.Descendants().OfType<NeoBeatPageOption>().Any()));
            AllowBluetooth(() => app.Activity.ShownPage is NeoBeatsPage);
            return app.WaitForPage<NeoBeatsPage>();
        }

        /// <summary>
        /// Grants the location permission that Bluetooth scanning needs if the app asks for it.
        /// </summary>
        private static void AllowBluetooth(Func<bool> then)
        {
            // Returns when `then` holds or the permission prompt is open. If the prompt is open it
            // is answered with Allow; otherwise nothing is done and `then` is not waited on again.
            StartedApp.WaitUntil(() => then() || AlertDialog.Open.Any(d => d.Choices.Contains("Allow")));
            if (AlertDialog.Open.Any(d => d.Choices.Contains("Allow")))
            {
                StartedApp.Answer("Allow");
            }
        }
    }
}
