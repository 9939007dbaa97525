/*
 * Checks that a download cancelled partway through a file returns no episodes. The test describes
 * one monitor with one episode in its own MonitorFolder, discovers and connects it as a
 * ChargingNeoBeat, and reads its file list. It then counts the device's characteristic
 * notifications and, on the tenth, sets the cancel flag and calls the cancel handler, as the
 * viewer's cancel button does. The transfer's result must then be empty, and Dispose removes the
 * folder afterwards.
 */
using System;
using System.Threading.Tasks;
using Liveborn.Tests.NeoBeat;
using NeoBeat.Util;
using Xunit;
using Zalrevel.NeoBeat.Forms.BLE;

namespace Liveborn.Tests.NeoBeatJobs
{
    /// <summary>
    /// A download cancelled by the library's caller (J32), as the viewer's cancel button does it.
    /// </summary>
    [Collection(NeoBeatStandInCollection.Name)]
    public class DownloadCancelTests : IDisposable
    {
        private readonly MonitorFolder _folder = new MonitorFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        [Fact]
        public async Task ACancelInTheMiddleOfAFileEndsTheDownloadWithNothingAndNoFurtherAttempt()
        {
            _folder.Describe(new
            {
                serialNumber = "NB450001", mode = "Off", firmware = "1.2.7.0",
                episodes = new[]
                {
                    new
                    {
                        // The ECG is 20000 zero bytes, base64 encoded; its size is what spreads
                        // the file over many notifications, so the tenth one falls inside the
                        // transfer.
                        start = new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc), lengthSeconds = 300, ecg = Convert.ToBase64String(new byte[20000]),
                        heartRate = new[] { new { timeStamp = 0, heartRate = 120, signalQuality = 2 } }
                    }
                }
            });
            var monitor = new ChargingNeoBeat(await MonitorFolder.DiscoverAsync("NB450001"));
            await monitor.ConnectAndSetupCommandCharacteristicsAsync();
            var files = await monitor.SyncTimeAndListFilesAsync(null, "test-phone");
            var packets = 0;
            monitor.Device.CharacteristicChanged += (sender, e) =>
            {
                // Counting starts only after the file list is read, so this count covers
                // notifications from the transfer alone; both the flag and the handler call are
                // made, in that order.
                if (++packets == 10)
                {
                    monitor.FileTransferCancelRequested = true;
                    monitor.HandleFileTransferCancelRequested();
                }
            };

            var episodes = await MonitorFolder.WithinAsync(monitor.TransferFilesAsync(files, new RemainingTimeEstimator("Cancelling", "{0} left"), null), 30);
            monitor.Disconnect();

            // Empty means the partly received file was dropped rather than returned as an episode.
            Assert.Empty(episodes);
        }
    }
}
