/*
 * Drives the NeoBeat library end to end against monitors that exist only as JSON descriptions in a
 * MonitorFolder. Each test describes one or more monitors with Monitor and Episode, then
 * discovers, connects, sends commands, lists or downloads episodes, or streams heart rate through
 * the library's own classes. Some tests rewrite or delete a monitor's file partway through, so
 * that the monitor changes mode, comes into range or drops out while scanning runs. The folder
 * field is the only state the tests share, and Dispose removes it, so each test starts with no
 * monitors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Liveborn.Tests.Start;
using NeoBeat.Util;
using Xamarin.Forms;
using Xunit;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat.Files.EventData;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Views;
using Zalrevel.NeoBeat.Util;

namespace Liveborn.Tests.NeoBeat
{
    /// <summary>
    /// The NeoBeat library's jobs (L1) through its own classes, against stand-in monitors described in a folder.
    /// </summary>
    [Collection(NeoBeatStandInCollection.Name)]
    public class NeoBeatJobTests : IDisposable
    {
        /// <summary>
        /// Episodes are described relative to this UTC instant, and decoded episode starts are
        /// compared against it or its whole-hour offsets.
        /// </summary>
        private static readonly DateTime EpisodeStart = new DateTime(2026, 11, 3, 8, 15, 0, DateTimeKind.Utc);
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own folder, and
        /// the folder's constructor sets up the app services before the test body runs.
        /// </summary>
        private readonly MonitorFolder _folder = new MonitorFolder();

        /// <summary>
        /// Clears the folder and its environment variable after each test, so later tests see no
        /// leftover monitors.
        /// </summary>
        public void Dispose()
        {
            _folder.Dispose();
        }

        /// <summary>
        /// Builds one monitor description as an anonymous object whose property names become the
        /// JSON keys. Describe finds the file name through the serialNumber property, so that name
        /// must stay. By default the monitor is in mode Off, has RSSI -60 and a correct clock, and
        /// has no episodes or samples. Null arrays become empty ones, so both lists always appear
        /// in the JSON.
        /// </summary>
        private static object Monitor(string serial, string mode = "Off", int rssi = -60, double clockOffsetSeconds = 0, int corruptTransfers = 0,
            bool liveStreaming = false, object[] episodes = null, object[] heartRateSamples = null)
        {
            return new
            {
                serialNumber = serial,
                mode,
                firmware = "1.2.7.0",
                rssi,
                signalQuality = "Good",
                heartRate = 0,
                clockOffsetSeconds,
                liveStreaming,
                corruptTransfers,
                heartRateIntervalMs = 100,
                heartRateSamples = heartRateSamples ?? new object[0],
                episodes = episodes ?? new object[0]
            };
        }

        /// <summary>
        /// Builds one episode description that is 300 s long, with 40 heart-rate samples and raw
        /// ECG and accelerometer bytes carried as Base64 text inside the JSON. The download test
        /// rebuilds the same samples and bytes to check what came back.
        /// </summary>
        private static object Episode(DateTime start, bool open = false)
        {
            return new
            {
                start,
                open,
                lengthSeconds = 300,
                patientSeconds = 240,
                heartRate = Enumerable.Range(0, 40).Select(i => new { timeStamp = i * 5, heartRate = 100 + i, signalQuality = i % 3 }).ToArray(),
                ecg = Convert.ToBase64String(RawData(3000, 7)),
                accelerometer = Convert.ToBase64String(RawData(900, 3)),
                batteryVoltage = 3950,
                postResult = 26
            };
        }

        /// <summary>
        /// Produces a fixed byte pattern. The cast keeps only the low 8 bits, so with seed 7 index
        /// 300 gives 2100 + 42 = 2142, which is stored as 94. The same arguments always yield
        /// identical bytes, which lets the download test compare them.
        /// </summary>
        private static byte[] RawData(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * seed + i / 7)).ToArray();
        }

        /// <summary>
        /// Discovers the monitor by serial and wraps it as a charging monitor, whose constructor
        /// throws for a monitor off its stand, as the off-stand test shows. It then sets up the
        /// command characteristics that the tests' commands use.
        /// </summary>
        private async Task<ChargingNeoBeat> ConnectOnStandAsync(string serial)
        {
            var chargingNeoBeat = new ChargingNeoBeat(await MonitorFolder.DiscoverAsync(serial));
            await chargingNeoBeat.ConnectAndSetupCommandCharacteristicsAsync();
            return chargingNeoBeat;
        }

        [Fact]
        public async Task Discoverer_reports_a_monitor_once_above_the_rssi_floor_and_when_put_on_its_stand()
        {
            _folder.Describe(Monitor("NB000001", mode: "Debriefing", episodes: new[] { Episode(EpisodeStart), Episode(EpisodeStart.AddHours(1)) }));
            _folder.Describe(Monitor("NB000002", rssi: -104));
            var discovered = new List<DiscoveredNeobeatViewModel>();
            var putOnStand = new TaskCompletionSource<DiscoveredNeobeatViewModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            var farOneReported = new TaskCompletionSource<DiscoveredNeobeatViewModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (var discoverer = new Discoverer())
            {
                // The list is shared with the assertions below, so both the handler and the test
                // only touch it under its lock.
                discoverer.DeviceDiscovered += (sender, neoBeat) =>
                {
                    lock (discovered)
                    {
                        discovered.Add(neoBeat);
                    }
                    if (neoBeat.SerialNumber == "NB000002")
                    {
                        farOneReported.TrySetResult(neoBeat);
                    }
                };
                discoverer.DevicePutOnChargingStand += (sender, neoBeat) => putOnStand.TrySetResult(neoBeat);
                await discoverer.CheckPermissionsAndStartScanning();
                // A fixed wait long enough for both monitors to be scanned, so a missing NB000002
                // report points to filtering rather than to a monitor not yet seen.
                await Task.Delay(2000);

                lock (discovered)
                {
                    var first = Assert.Single(discovered);
                    Assert.Equal("NB000001", first.SerialNumber);
                    Assert.Equal(NeoBeatMode.Debriefing, first.Mode);
                    Assert.Equal(new Version(1, 2, 7, 0), first.FirmwareVersion);
                    Assert.Equal(2, first.NumberOfUnreadEpisodes);
                    Assert.Equal(NeoBeatSignalQuality.Good, first.SignalQuality);
                    Assert.False(first.IsOnStand);
                }

                // Rewriting the same file changes the monitor in place, and in these tests mode
                // Off is what puts a monitor on its stand.
                _folder.Describe(Monitor("NB000001", mode: "Off"));
                var onStand = await MonitorFolder.WithinAsync(putOnStand.Task, 5);
                Assert.True(onStand.IsOnStand);

                // Only the signal strength changes, and the monitor must now be reported with an
                // RSSI at or above -100.
                _folder.Describe(Monitor("NB000002", rssi: -70));
                var farOne = await MonitorFolder.WithinAsync(farOneReported.Task, 5);
                Assert.True(farOne.Rssi >= -100);
                lock (discovered)
                {
                    // The count is still two because the stand change raised its own event rather
                    // than a second discovery.
                    Assert.Equal(2, discovered.Count);
                }
            }
        }

        [Fact]
        public async Task Discoverer_forgets_a_monitor_not_seen_for_ten_seconds()
        {
            _folder.Describe(Monitor("NB000003"));
            var forgotten = new TaskCompletionSource<DiscoveredNeobeatViewModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            var seen = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (var discoverer = new Discoverer())
            {
                discoverer.DeviceDiscovered += (sender, neoBeat) => seen.TrySetResult(true);
                discoverer.DeviceNotSeenLastFewSeconds += (sender, neoBeat) => forgotten.TrySetResult(neoBeat);
                await discoverer.CheckPermissionsAndStartScanning();
                await MonitorFolder.WithinAsync(seen.Task, 5);

                // Time is measured from the deletion, not from the start of scanning, so the 9 s
                // lower bound checks that the discoverer does not forget early.
                var removed = DateTime.UtcNow;
                _folder.Remove("NB000003");
                var neoBeat = await MonitorFolder.WithinAsync(forgotten.Task, 20);
                Assert.Equal("NB000003", neoBeat.SerialNumber);
                Assert.InRange((DateTime.UtcNow - removed).TotalSeconds, 9, 20);
            }
        }

        [Fact]
        public async Task A_command_gets_its_reply_and_live_streaming_is_turned_on_only_when_committed()
        {
            _folder.Describe(Monitor("NB000004"));
            var neoBeat = await ConnectOnStandAsync("NB000004");

            Assert.False(await BLECommand.SendCommandAsync(ConfigCommands.GetLiveStreamingEnabled, neoBeat));
            Assert.True(await BLECommand.SendCommandWithValueAsync(ConfigCommands.SetLiveStreamingEnabled, neoBeat, true));
            Assert.False(await BLECommand.SendCommandAsync(ConfigCommands.GetLiveStreamingEnabled, neoBeat));
            Assert.True(await BLECommand.SendCommandWithValueAsync(ConfigCommands.CommitConfigData, neoBeat, true));
            Assert.True(await BLECommand.SendCommandAsync(ConfigCommands.GetLiveStreamingEnabled, neoBeat));
            neoBeat.Disconnect();
        }

        [Fact]
        public async Task A_command_sent_from_the_main_thread_leaves_it_free_while_awaiting_the_reply()
        {
            _folder.Describe(Monitor("NB000010"));
            var neoBeat = await ConnectOnStandAsync("NB000010");
            // Assigned inside the delegate that runs on the main looper, then awaited from the
            // test thread.
            Task<bool> command = null;
            var sent = DateTime.UtcNow;

            // On this firmware the monitor leaves test mode by dropping the link, so no reply comes.
            Android.OS.Looper.MainLooper.Send(() => command = BLECommand.SendCommandAsync(TestCommands.ExitTestMode, neoBeat, null, 1500));

            // If SendCommandAsync held the main thread while waiting for the reply, Send would not
            // return within this one second.
            Assert.InRange((DateTime.UtcNow - sent).TotalSeconds, 0, 1);
            // The wait is bounded at ten seconds. If the command has not failed by then, Exception
            // is still null and the type check below fails.
            await Task.WhenAny(command, Task.Delay(10000));
            // A faulted task wraps its error in an AggregateException, and the inner message must
            // report the timeout.
            Assert.Contains("Timed out", Assert.IsType<AggregateException>(command.Exception).InnerException.Message);
        }

        [Fact]
        public async Task Leaving_test_mode_on_newer_firmware_reconnects_to_the_same_monitor()
        {
            _folder.Describe(Monitor("NB000009"));
            var neoBeat = await ConnectOnStandAsync("NB000009");
            var device = neoBeat.Device;

            // ContinueWith turns the untyped task into a Task<bool> so that WithinAsync can bound
            // it to 20 seconds. The state checks below then decide the outcome.
            await MonitorFolder.WithinAsync(neoBeat.ExitTestModeAndReconnectIfNeeded().ContinueWith(t => t.IsCompletedSuccessfully), 20);

            Assert.False(neoBeat.IsReconnecting);
            // An unchanged device ID shows the reconnect found the same monitor and not another
            // one.
            Assert.Equal(device.ID, neoBeat.Device.ID);
            Assert.Equal(Zalrevel.BLE.DeviceState.Connected, neoBeat.Device.State);
            // A command reply after the reconnect shows the link works. False is the described
            // monitor's default live-streaming value.
            Assert.False(await BLECommand.SendCommandAsync(ConfigCommands.GetLiveStreamingEnabled, neoBeat));
            neoBeat.Disconnect();
        }

        [Fact]
        public async Task A_monitor_off_its_stand_is_not_taken_as_charging()
        {
            _folder.Describe(Monitor("NB000005", mode: "Normal"));
            var discovered = await MonitorFolder.DiscoverAsync("NB000005");
            // A monitor in mode Normal counts as off its stand here. Assert.Throws needs exactly
            // the Exception type, not a subclass.
            Assert.Throws<Exception>(() => new ChargingNeoBeat(discovered));
        }

        [Fact]
        public async Task Listing_returns_closed_episodes_and_corrects_a_clock_running_behind()
        {
            // Three episodes given out of start order, the last one still open, on a clock running
            // 45 s behind.
            _folder.Describe(Monitor("NB000006", clockOffsetSeconds: -45, episodes: new[]
            {
                Episode(EpisodeStart.AddHours(2)), Episode(EpisodeStart), Episode(EpisodeStart.AddHours(3), open: true)
            }));
            var neoBeat = await ConnectOnStandAsync("NB000006");
            // Before syncing, the monitor's clock reads about 45 s behind; the 43 to 47 range
            // allows two seconds either way for timing.
            Assert.InRange((DateTime.UtcNow - await BLECommand.SendCommandAsync(ConfigCommands.GetRTCDateTime, neoBeat)).TotalSeconds, 43, 47);

            var found = new List<FileInfo>();
            // Each file is passed to found.Add as it is listed, as well as being returned at the
            // end.
            var files = await neoBeat.SyncTimeAndListFilesAsync(found.Add, "test-phone");

            // Only the two closed episodes come back, and they are in start order even though the
            // +2h episode was described first. The open episode is left out.
            Assert.Equal(new[] { EpisodeStart, EpisodeStart.AddHours(2) }, files.Select(f => TimestampParser.GetDateWithOffsetFromTimeStamp(f.TimeStamp, 0)));
            Assert.Equal(files, found);
            Assert.All(files, f => Assert.Equal((ushort)300, f.EpisodeLength));
            Assert.All(files, f => Assert.True(f.ContainsRawData));
            var clock = await BLECommand.SendCommandAsync(ConfigCommands.GetRTCDateTime, neoBeat);
            // After the sync the clock is within two seconds of the phone's, which shows the 45 s
            // offset was corrected.
            Assert.InRange((DateTime.UtcNow - clock).TotalSeconds, -2, 2);
            neoBeat.Disconnect();
        }

        /// <summary>
        /// Runs with corruptTransfers set to 0 and then 1, so the same checks must hold whether or
        /// not the described monitor damages a transfer.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public async Task An_episode_downloads_with_checked_parts_that_match_the_monitor_even_after_a_damaged_packet(int corruptTransfers)
        {
            var described = Episode(EpisodeStart);
            _folder.Describe(Monitor("NB000007", corruptTransfers: corruptTransfers, episodes: new[] { described }));
            var neoBeat = await ConnectOnStandAsync("NB000007");
            var files = await neoBeat.SyncTimeAndListFilesAsync(null, "test-phone");
            var estimator = new RemainingTimeEstimator("Cancelling", "{0} left");
            var partShown = new Label { BindingContext = estimator };
            // Only the estimator's part index is checked, through a Label bound to PartIndexString
            // the way a page would bind it.
            partShown.SetBinding(Label.TextProperty, nameof(estimator.PartIndexString));
            var transferred = new List<BLENeoBeatEpisode>();

            // Sixty seconds bounds the whole download, and each finished episode is also handed to
            // transferred.Add.
            var episodes = await MonitorFolder.WithinAsync(neoBeat.TransferFilesAsync(files, estimator, transferred.Add), 60);
            neoBeat.Disconnect();
            // The label is polled rather than read once so its bound text can catch up. With one
            // file it must settle on "1/1".
            StartedApp.WaitUntil(() => partShown.Text == "1/1");

            var episode = Assert.Single(episodes);
            Assert.Equal(episodes, transferred);
            Assert.True(episode.EpisodeMatchesAskedForFile().IsMatch);
            // The file's listed size must equal the sum of all received part lengths, so no part
            // is missing or padded.
            Assert.Equal(files[0].FileSize, (uint)episode.FileContents.Values.Sum(p => p.Length));
            foreach (var part in episode.FileContents)
            {
                // Each part's CRC-32 must equal the checksum stored under the same file type.
                Assert.Equal(Crc32.Compute(part.Value), episode.FileCheckSums[part.Key]);
            }
            // Builds the stored episode form from the downloaded parts so it can be unpacked and
            // compared with what the monitor was given.
            var stored = new Episode(episode.FileInfo, episode.FileContents, "NB000007", null, neoBeat.FirmwareVersion);
            // These use the same lengths and seeds as Episode, so the unpacked ECG and
            // accelerometer bytes must equal those sent.
            Assert.Equal(RawData(3000, 7), FilePackets.Unpack(stored.ECGData));
            Assert.Equal(RawData(900, 3), FilePackets.Unpack(stored.AccelerometerData));
            var heartRates = ParameterizedDataParser.Parse(stored.ParameterData, neoBeat.FirmwareVersion);
            // Each parsed sample, written as CSV, must match sample i of the description; for
            // example, i=39 gives "195;139;0".
            Assert.Equal(Enumerable.Range(0, 40).Select(i => $"{i * 5};{100 + i};{i % 3}"), heartRates.Select(h => h.ToCsvSemiColon()));
            Assert.Equal(EpisodeStart, new EventData(stored.EventData).Start);
            var events = EventDataParser.Parse(stored.EventData);
            Assert.Contains(new KeyValuePair<string, string>("FWVERSION", "1.2.7.0"), events);
            Assert.Contains(new KeyValuePair<string, string>("BATTERY_VOLTAGE", "3950"), events);
            // The value is read as hexadecimal, so the described 26 must come back as its
            // hexadecimal text.
            Assert.Equal(26, Convert.ToInt32(events.Single(e => e.Key == "POST_RESULT").Value, 16));
        }

        [Fact]
        public void An_episode_whose_accelerometer_part_did_not_arrive_does_not_match()
        {
            // Only the parameter and event parts are present and no checksums are given, so the
            // episode lacks its accelerometer part and the match must fail.
            var parts = new Dictionary<FileType, byte[]> { { FileType.Parametrized, new byte[] { 0, 0, 0, 0, 120, 0, 2 } }, { FileType.Event, new byte[] { 0, 0, 0, 0, 0, 0 } } };

            var result = new BLENeoBeatEpisode(parts, new Dictionary<FileType, uint>(), null).EpisodeMatchesAskedForFile();

            Assert.False(result.IsMatch);
        }

        [Fact]
        public async Task Heart_rate_streams_from_a_monitor_on_a_patient_until_it_goes_out_of_range()
        {
            // Three samples, the last with rate 0 and quality -1.
            var samples = new[] { new { heartRate = 142, signalQuality = 2 }, new { heartRate = 138, signalQuality = 1 }, new { heartRate = 0, signalQuality = -1 } };
            _folder.Describe(Monitor("NB000008", mode: "Normal", liveStreaming: true, heartRateSamples: samples));
            var discovered = await MonitorFolder.DiscoverAsync("NB000008");
            var neoBeat = new Zalrevel.NeoBeat.Forms.BLE.NeoBeat(discovered.Device);
            var received = new List<HeartRateParametrized>();
            var fourReceived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var disconnected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Heart rates can arrive while the test reads them, so additions and reads share the
            // list's lock, and the fourth addition completes the wait.
            neoBeat.HeartRateReceived += (sender, heartRate) =>
            {
                lock (received)
                {
                    received.Add(heartRate);
                    if (received.Count == 4)
                    {
                        fourReceived.TrySetResult(true);
                    }
                }
            };
            neoBeat.Disconnected += (sender, error) => disconnected.TrySetResult(error);

            await neoBeat.ConnectAndSubscribeToHeartRateAsync();
            // Waiting for four samples from a list of three means the sequence has to start over
            // after the last one.
            await MonitorFolder.WithinAsync(fourReceived.Task, 10);

            Assert.Equal(new Version(1, 2, 7, 0), neoBeat.FirmwareVersion);
            lock (received)
            {
                Assert.Equal(new ushort[] { 142, 138, 0, 142 }, received.Take(4).Select(h => h.HeartRate));
                // Qualities 2, 1 and -1 must read as Good, Fair and Unknown, and the fourth value
                // repeats the first sample.
                Assert.Equal(new[] { Signal.Good, Signal.Fair, Signal.Unknown, Signal.Good }, received.Take(4).Select(h => h.SignalQuality));
            }
            // Deleting the file takes the monitor out of range, and Disconnected must follow
            // within ten seconds.
            _folder.Remove("NB000008");
            await MonitorFolder.WithinAsync(disconnected.Task, 10);
        }

        [Fact]
        public async Task A_monitor_connected_again_after_a_drop_reports_its_next_drop_once()
        {
            // Incremented with Interlocked and read with Volatile because the handler and the test
            // may run on different threads.
            var drops = 0;
            _folder.Describe(Monitor("NB000011", mode: "Normal"));
            var neoBeat = new Zalrevel.NeoBeat.Forms.BLE.NeoBeat((await MonitorFolder.DiscoverAsync("NB000011")).Device);
            neoBeat.Disconnected += (sender, error) => Interlocked.Increment(ref drops);
            // Two connect-and-drop rounds on the same object; after each round the count must
            // reach at least the round number.
            for (var connects = 1; connects <= 2; connects++)
            {
                // Rewritten each round because the previous round deleted it.
                _folder.Describe(Monitor("NB000011", mode: "Normal"));
                await neoBeat.ConnectAndSubscribeToHeartRateAsync();
                _folder.Remove("NB000011");
                StartedApp.WaitUntil(() => Volatile.Read(ref drops) >= connects);
            }
            // Gives any repeated Disconnected a second to arrive, so a count of exactly two shows
            // each drop was reported once.
            await Task.Delay(1000);

            Assert.Equal(2, drops);
        }

        [Fact]
        public void A_progress_bar_starts_empty_and_keeps_its_progress_when_laid_out_again()
        {
            // HeightRequest gives the bar a definite height inside the stack layout.
            var bar = new Zalrevel.NeoBeat.Forms.Views.ProgressBar { HeightRequest = 40 };
            var page = new ContentPage { Content = new StackLayout { Children = { bar } } };
            // As the host does for the app's pages: the views get a platform, the page the screen's size.
            foreach (var view in page.Descendants().Prepend(page).OfType<VisualElement>())
            {
                view.IsPlatformEnabled = true;
            }
            // Layout runs on the main looper and sizes the page to 360 by 640, which fixes the
            // bar's width.
            Android.OS.Looper.MainLooper.Send(() => page.Layout(new Rectangle(0, 0, 360, 640)));
            // Before any progress is published, the foreground has zero width.
            Assert.Equal(0, bar.ProgressForeground.Width);

            bar.PublishProgress(0.5);
            // Polled because the width may update later. Half progress means half the bar's width,
            // for example 180 if the bar spans the full 360.
            StartedApp.WaitUntil(() => bar.ProgressForeground.Width == bar.Width / 2);
            // Forcing a new layout of the container must not reset the foreground to empty.
            Android.OS.Looper.MainLooper.Send(() => bar.ProgressContainer.ForceLayout());

            Assert.Equal(bar.Width / 2, bar.ProgressForeground.Width);
        }

        [Fact]
        public void A_signal_strength_indicator_given_its_rssi_in_code_shows_its_bars()
        {
            // Rssi is set in code rather than through a binding. At -70 and connected, three bar
            // Labels must be visible, not counting the first Label child.
            var indicator = new SignalStrengthIndicator { Rssi = -70, Connected = true };

            Assert.Equal(3, indicator.Children.OfType<Label>().Skip(1).Count(bar => bar.IsVisible));
        }
    }
}
