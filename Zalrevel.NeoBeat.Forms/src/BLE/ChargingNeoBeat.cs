/*
 * Drives a NeoBeat that is connected in charging mode through a download session. After
 * connecting, it lists the queued episodes and corrects the NeoBeat clock along the way, then
 * downloads the chosen episodes with retries. It can also leave test mode, scanning and
 * reconnecting when newer firmware drops the link. ConnectAndSetupCommandCharacteristicsAsync must
 * run before DisconnectAsync, which stops updates on the response characteristic stored there. The
 * firmware version, seeded from discovery or set later, decides both the test-mode exit path and
 * HasFileTransferBug, while callers set FileTransferCancelRequested and the transfer loop polls
 * it.
 */
using Zalrevel.BLE;
using static Zalrevel.NeoBeat.BLE;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Files;
using NeoBeat.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zalrevel.NeoBeat.Forms.BLE
{
    public class ChargingNeoBeat : NeoBeat
    {
        private readonly string _serialNumber;
        /// <summary>
        /// Created fresh on each TransferFilesAsync call and null until the first one starts, hence
        /// the null-conditional call in HandleFileTransferCancelRequested.
        /// </summary>
        private BLEFileTransferService _fileTransferService;

        public string SerialNumber { get { return _serialNumber; } }

        public DiscoveredNeobeatViewModel DiscoveredNeobeat { get; }

        /// <summary>
        /// Polled between files, after each retry wait and in the retry loop condition; reset to
        /// false only when the TransferFilesAsync loop ends without an exception.
        /// </summary>
        public bool FileTransferCancelRequested;

        private ICharacteristic _commandCharacteristic;
        private ICharacteristic _responseCharacteristic;

        public ChargingNeoBeat(DiscoveredNeobeatViewModel discoveredNeobeat) : base(discoveredNeobeat.Device)
        {
            // Rejects any entry not in charging mode before any state is set.
            if (discoveredNeobeat.Mode != NeoBeatMode.Charging)
            {
                throw new Exception("Not in charging mode, not connecting...");
            }

            _serialNumber = discoveredNeobeat.SerialNumber;
            // Seeding the version from the discovered entry lets HasFileTransferBug and
            // ExitTestModeAndReconnectIfNeeded decide without a separate firmware read.
            _lastReadFirmwareVersion = discoveredNeobeat.FirmwareVersion;
            DiscoveredNeobeat = discoveredNeobeat;
        }

        /// <summary>
        /// Ends the file being downloaded; the loop in TransferFilesAsync stops when
        /// FileTransferCancelRequested is set.
        /// </summary>
        public void HandleFileTransferCancelRequested()
        {
            _fileTransferService?.EndTransfer();
        }

        public async Task ConnectAndSetupCommandCharacteristicsAsync()
        {
            Log.Debug("Connecting and authenticating", "ConnectAndSetupCommandCharacteristicsAsync");
            await ConnectAndAuthenticateAsync();
            var neobeatService = await _device.GetServiceAsync(NeoBeatService);
            Log.Debug("Found neobeat service", "ConnectAndSetupCommandCharacteristicsAsync");

            // Both characteristics are looked up before notifications are enabled on the response
            // one; a failed lookup throws and leaves the later fields unset.
            _commandCharacteristic = await neobeatService.GetCharacteristicAsync(NeoBeatCommandCharacteristic);
            Log.Debug("Found command characteristic", "ConnectAndSetupCommandCharacteristicsAsync");

            _responseCharacteristic = await neobeatService.GetCharacteristicAsync(NeoBeatResponseCharacteristic);
            Log.Debug("Found response characteristic", "ConnectAndSetupCommandCharacteristicsAsync");

            await _responseCharacteristic.StartUpdatesAsync(BleConstants.CharacteristicNotification.Notify);
        }

        /// <summary>
        /// Overrides the version that drives HasFileTransferBug and the test-mode exit path.
        /// </summary>
        public void SetLastReadFirmware(Version firmwareVersion)
        {
            _lastReadFirmwareVersion = firmwareVersion;
        }

        public async Task Connect()
        {
            Log.Debug("Connecting without authentication", "Connect");
            // Neither authenticates nor looks up characteristics, so no disconnect handler is
            // attached and the response characteristic stays unset.
            await ConnectWithoutAuthentication();
        }
        public async Task DisconnectAsync()
        {
            // Updates are stopped while the link is still up, before Disconnect drops it.
            await _responseCharacteristic.StopUpdates();
            Disconnect();
        }

        public async Task<List<FileInfo>> SyncTimeAndListFilesAsync(Action<FileInfo> fileFoundAction, string deviceId)
        {
            try
            {
                var files = new List<FileInfo>();

                byte filter = 2;
                // The same filter byte goes with the first request and with every next request.
                var fileInfo = await BLECommand.SendCommandWithValueAsync<FileInfo, byte>(DataTransferCommands.GetInfoForFirstEpisode, this, filter);
                Log.Debug($"Read info for first unread episode: {fileInfo}", "SyncTimeAndListFilesAsync");
                // The clock is checked once, after the first entry is read and before the loop; it
                // is set only when the phone is more than 2 seconds ahead, as NeoBeatClockStatus
                // decides.
                var clockStatus = await GetClockStatus();
                if (clockStatus.NeedsAdjusting)
                {
                    Log.Info("correcting_clock_drift", new Dictionary<string, string>() { { "details", $"{_serialNumber}:{clockStatus}({deviceId})" } }, "SyncTimeAndListFilesAsync");
                    // Sets UTC, as the clock check compares UTC values.
                    await BLECommand.SendCommandWithValueAsync<DateTime, DateTime>(ConfigCommands.SetRTCDateTime, this, DateTime.UtcNow);
                }
                // The END_OF_QUEUE entry itself is neither added nor reported.
                while (fileInfo.FileStatus != FileStatus.END_OF_QUEUE)
                {
                    // Entries failing the check are skipped without notice and listing carries on.
                    if (FileIsNotCorrupt(fileInfo))
                    {
                        files.Add(fileInfo);
                        fileFoundAction?.Invoke(fileInfo);
                    }

                    fileInfo = await BLECommand.SendCommandWithValueAsync<FileInfo, byte>(DataTransferCommands.GetInfoForNextEpisode, this, filter);
                    Log.Debug($"Read info for next unread episode: {fileInfo}", "SyncTimeAndListFilesAsync");
                }
                return files;
            }
            catch (Exception e)
            {
                // Logged and rethrown, so a caller gets no partial list, unlike
                // TransferFilesAsync.
                Log.Error($"Episode transfer failed,", e, "EPTR01");
                throw;
            }
        }

        private bool FileIsNotCorrupt(FileInfo fileInfo)
        {
            // A FileSize of 4,200,000,000 or more, or an EpisodeLength or PatientTime of 65,535 or
            // more, marks the entry as corrupt.
            return fileInfo.FileSize < 4200000000u &&
                fileInfo.EpisodeLength < UInt16.MaxValue &&
                fileInfo.PatientTime < UInt16.MaxValue;
        }

        public async Task<List<BLENeoBeatEpisode>> TransferFilesAsync(List<FileInfo> filesToDownload, RemainingTimeEstimator remainingTimeEstimator, Action<BLENeoBeatEpisode> fileTransferredAction)
        {
            var transferredFiles = new List<BLENeoBeatEpisode>();
            try
            {
                long totalDownloadedBytes = 0L;

                // The grand total is passed on every attempt together with totalDownloadedBytes,
                // the running sum of verified files.
                var totalFileSize = filesToDownload.Sum(f => f.FileSize);
                _fileTransferService = new BLEFileTransferService(this, remainingTimeEstimator);
                foreach (var file in filesToDownload)
                {
                    // Cancellation is checked between files and between attempts.
                    if (FileTransferCancelRequested)
                    {
                        break;
                    }
                    // Awaited before the next file, so files download one at a time and the
                    // closure updates totalDownloadedBytes and transferredFiles in order.
                    await Task.Run(async () =>
                    {
                        Log.Debug("#############################", "TransferFilesAsync");
                        Log.Debug($"Starting download of episode: {file}", "TransferFilesAsync");
                        Log.Debug("#############################", "TransferFilesAsync");
                        // try downloading several times in case of error
                        var attempts = 0;
                        BLENeoBeatEpisode episode = null;
                        var fileDataMatches = false;
                        const int waitMs = 2000;
                        do
                        {
                            if (attempts > 0)
                            {
                                // Backoff grows with each failure: 4000 ms before attempt 2, 6000
                                // ms before attempt 3 and 8000 ms before attempt 4, the last one
                                // allowed.
                                var waitTime = waitMs * (attempts + 1);
                                Log.Debug($"Failed previous attempt, so waiting {waitTime} milliseconds.", "TransferFilesAsync");
                                await Task.Delay(waitTime);
                                if (FileTransferCancelRequested)
                                {
                                    // Leaving here keeps fileDataMatches false, so the file is
                                    // logged as given up and not returned.
                                    break;
                                }
                            }
                            episode = await _fileTransferService.TransferFileFromNeoBeatAsync(file, totalFileSize, totalDownloadedBytes);
                            attempts++;
                            // A null episode counts as a failed attempt; a non-null one must also
                            // pass EpisodeMatchesAskedForFile.
                            if (episode != null)
                            {
                                var matchResult = episode.EpisodeMatchesAskedForFile();
                                fileDataMatches = matchResult.IsMatch;
                                if (!fileDataMatches)
                                {
                                    Log.Error($"Failed at attempt {attempts}: {matchResult.ErrorMessage}");
                                }
                            }
                        } while (attempts < 4 && !fileDataMatches && !FileTransferCancelRequested);

                        if (!fileDataMatches)
                        {
                            Log.Error($"Gave up downloading after {attempts} attempts...");
                        }
                        else
                        {
                            // Only verified files add to the downloaded-bytes total.
                            totalDownloadedBytes += file.FileSize;
                            Log.Debug("Alerting listeners that file was transferred", "TransferFilesAsync");
                            LogSizes(episode.FileContents);
                            LogEventData(episode.FileContents[FileType.Event]);
                            fileTransferredAction?.Invoke(episode);
                            transferredFiles.Add(episode);
                        }
                    });
                    // Counted for each file that reaches this point, whether or not it downloaded.
                    remainingTimeEstimator.CurrentlyDownloadedParts++;
                }
                // Progress is marked complete even after a cancel or failed files, but not when an
                // exception escaped.
                remainingTimeEstimator.UpdateRealProgress(1.0);
                FileTransferCancelRequested = false;
            }
            catch (Exception e)
            {
                // Nothing is rethrown: either way the episodes collected before the failure are
                // still returned.
                if (e is AggregateException)
                {
                    ShowTaskCancellationException(e);
                }
                else
                {
                    Log.Error($"Episode transfer failed or cancelled,", e, "EPTR01");
                }
            }

            return transferredFiles;
        }

        private void LogEventData(byte[] eventData)
        {
        }

        private void LogSizes(Dictionary<FileType, byte[]> bleFileFileContents)
        {
        }

        private void ShowTaskCancellationException(Exception e)
        {
            // inspect the aggregate and deal with exceptions as you prefer
            foreach (var ex in ((AggregateException)e).InnerExceptions)
            {
                if (ex is TaskCanceledException)
                {
                    Log.Debug("TaskCanceledException: Task {0}", ((TaskCanceledException)ex).Task.Id, "ShowTaskCancellationException");
                }
                else
                {
                    Log.Debug("Exception: {0}", ex.GetType().Name);
                }
            }
        }

        public async Task ExitTestModeAndReconnectIfNeeded()
        {
            // Firmware at or above this version drops the link on leaving test mode, so the
            // reconnect path is taken.
            if (_lastReadFirmwareVersion >= FirstVersionToDisconnectWhenExitingTestMode)
            {
                // Setting IsReconnecting and detaching the handler keep the expected drop from
                // raising Disconnected.
                IsReconnecting = true;
                DetachDisconnectEventHandler();
                Log.Debug("De-attached disconnect listener", "ExitTestModeAndReconnectIfNeeded");
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                // Declared as null first so the delegate can unsubscribe itself.
                EventHandler<DeviceDiscoveredEventArgs> deviceDiscovered = null;
                deviceDiscovered = delegate (object sender, DeviceDiscoveredEventArgs e)
                {
                    // Other devices are ignored and scanning keeps going.
                    if (e.Device.ID != Device.ID)
                    {
                        return;
                    }
                    _device.Adapter.StopScanningForDevices();
                    _device.Adapter.DeviceDiscovered -= deviceDiscovered;
                    // The rediscovered device object replaces the old one before reconnecting;
                    // ConnectAndAuthenticateAsync subscribes the disconnect handler again.
                    _device = e.Device;
                    ConnectAndSetupCommandCharacteristicsAsync().ContinueWith(task =>
                    {
                        // Cleared first, as the awaiting caller may resume as soon as the task is
                        // set. A failed connect faults the await, so callers do not go on unconnected.
                        IsReconnecting = false;
                        if (task.IsFaulted)
                        {
                            tcs.SetException(task.Exception.InnerExceptions);
                        }
                        else
                        {
                            tcs.SetResult(true);
                        }
                        Log.Debug("Reconnected(or not... connect is finished anyways", "ExitTestModeAndReconnectIfNeeded");
                    });
                };
                // Subscribed before the command is written and the scan starts, so the device's
                // return is not missed.
                _device.Adapter.DeviceDiscovered += deviceDiscovered;
                // Written straight to the characteristic with no response awaited, unlike the else
                // branch.
                CommandCharacteristic.Write(BitConverter.GetBytes(Commands.TestCommands.ExitTestMode.CommandId));
                Log.Debug("Sent command to exit test mode, which will trigger disconnect", "ExitTestModeAndReconnectIfNeeded");
                _device.Adapter.StartScanningForDevices().SafeFireAndForget();
                // Completes only after this device is found again and the reconnect ends, faulting
                // if it failed.
                await tcs.Task;
            }
            else
            {
                // Older firmware keeps the link, so the command is sent and its bool reply
                // awaited.
                await BLECommand.SendCommandAsync<bool>(Commands.TestCommands.ExitTestMode, this);
            }
        }

        private async Task<NeoBeatClockStatus> GetClockStatus()
        {
            var sendTime = DateTime.UtcNow;
            var neoBeatDateTimeUtc = await BLECommand.SendCommandAsync<DateTime>(ConfigCommands.GetRTCDateTime, this);
            var deviceDateTimeUtc = DateTime.UtcNow;
            var rt = deviceDateTimeUtc.Subtract(sendTime);
            // The phone's reference time is the midpoint of the round trip; for a send at
            // 10:00:00.000 and a reply at 10:00:00.400, it is 10:00:00.200 with a 400 ms margin.
            return new NeoBeatClockStatus(deviceDateTimeUtc.AddMilliseconds(-1 * rt.TotalMilliseconds / 2), neoBeatDateTimeUtc, (int)rt.TotalMilliseconds);
        }

        public ICharacteristic CommandCharacteristic { get { return _commandCharacteristic; } }

        /// <summary>
        /// True for every version up to and including LastVersionWithFileTransferBug.
        /// </summary>
        public bool HasFileTransferBug { get { return _lastReadFirmwareVersion <= LastVersionWithFileTransferBug; } }
    }
}
