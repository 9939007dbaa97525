/*
 * Downloads one recording from a NeoBeat device over Bluetooth and stores it as an episode linked
 * to a Liveborn session. DownloadAndSaveFileAsync checks Bluetooth permission and state, creates a
 * completion source, wires the popup's cancel button, starts a Discoverer scan and then awaits
 * that source. Discovery events go to Discoverer_DeviceDiscovered, which accepts only the
 * advertising device with the expected serial number. It stops the scan and runs connect, time
 * sync, file matching, transfer and database insert on a background task. That task completes the
 * source with the saved episode or null and reports each stage through the popup view model.
 */
using AsyncAwaitBestPractices;
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Util;
using Liveborn.Localization;
using Liveborn.Models;
using Liveborn.Models.Db;
using NeoBeat.Util;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.NeoBeat
{
    /// <summary>
    /// One instance is tied to a single session and serial number, and its fields are shared
    /// between the awaiting caller, the cancel commands and the background transfer task.
    /// </summary>
    public class NeoBeatFileTransferService
    {
        private readonly FileTransferPopupViewModel _fileTransferPopupViewModel;
        private readonly ISessionViewerPopupCallback _transferProgressCallback;
        private readonly string _serialNumber;
        private readonly Session _livebornSession;
        /// <summary>
        /// Assigned only in DownloadAndSaveFileAsync, so StopScanning relies on that method having
        /// run first.
        /// </summary>
        private Discoverer _discoverer;
        /// <summary>
        /// Set by the background task so that StopScanningAndDisconnect can drop the link; it stays
        /// null until the first connection starts, hence the null-conditional call.
        /// </summary>
        private ChargingNeoBeat _chargingNeoBeat;
        private static string DateTimeDisplayFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// Both discoverer events route to the same handler and can fire repeatedly, so this flag
        /// keeps a second event from opening another connection while one is in progress.
        /// </summary>
        private bool _isConnecting;
        /// <summary>
        /// Replaced on every DownloadAndSaveFileAsync call, which is why the background task
        /// compares its captured copy against this field.
        /// </summary>
        private TaskCompletionSource<DbEpisode> _episodeDownloadTaskCompletionSource;
        public NeoBeatFileTransferService(FileTransferPopupViewModel fileTransferPopupViewModel, ISessionViewerPopupCallback transferProgressCallback, Session livebornSession, string serialNumber)
        {
            _fileTransferPopupViewModel = fileTransferPopupViewModel;
            _transferProgressCallback = transferProgressCallback;
            _serialNumber = serialNumber;
            _livebornSession = livebornSession;
        }
        /// <summary>
        /// Called from the cancel commands and from the task's finally block; clearing the flag
        /// lets a later scan connect again.
        /// </summary>
        private void StopScanningAndDisconnect()
        {
            StopScanning();
            _chargingNeoBeat?.Disconnect();
            _isConnecting = false;
        }
        /// <summary>
        /// Both handlers are detached before the scan stops, so no queued discovery reaches the
        /// handler afterwards.
        /// </summary>
        private void StopScanning()
        {
            _discoverer.DeviceDiscovered -= Discoverer_DeviceDiscovered;
            _discoverer.DevicePutOnChargingStand -= Discoverer_DeviceDiscovered;
            _discoverer.StopScanning();
        }
        private void Discoverer_DeviceDiscovered(object sender, DiscoveredNeobeatViewModel discoveredNeobeat)
        {
            // Devices seen in any mode other than advertising are ignored.
            if (_isConnecting || discoveredNeobeat.Mode != NeoBeatMode.Advertising) return;
            // Only the device whose serial number was given to the constructor is used; any other
            // NeoBeat in range is skipped.
            if (discoveredNeobeat.SerialNumber != _serialNumber) return;
            


            // Set before StopScanning and before the task starts, so an event arriving in the
            // meantime returns at the first check.
            _isConnecting = true;

            StopScanning();

            // The task keeps its own wait and monitor: a "Get data" after a cancel replaces the fields.
            var episodeDownloadTaskCompletionSource = _episodeDownloadTaskCompletionSource;
            // The handler returns at once; SafeFireAndForget starts the task without awaiting it,
            // and the catch block below handles failures inside.
            Task.Run(async () =>
            {
                try
                {

                    _fileTransferPopupViewModel.UpdateViewModelState(new FileTransferStatus() { SessionFileTransferMode = SessionFileTransferMode.NeoBeatFileTransferConnecting });
                    // Stored both locally and in the field: the field lets a cancel disconnect it,
                    // and the local keeps this task on its own device even if the field is
                    // reassigned.
                    var chargingNeoBeat = _chargingNeoBeat = new ChargingNeoBeat(discoveredNeobeat);
                    await chargingNeoBeat.ConnectAndSetupCommandCharacteristicsAsync();
                    
                    await Task.Delay(500);

                    _fileTransferPopupViewModel.UpdateViewModelState(new FileTransferStatus() { SessionFileTransferMode = SessionFileTransferMode.NeoBeatFileTransferSearchingForFile});

                    // Syncs the device clock, passing the app's device id, and returns the list of
                    // recordings on the device.
                    List<FileInfo> files = await chargingNeoBeat.SyncTimeAndListFilesAsync(null, App.Settings.DeviceId);
                    // The result carries NearEnough, the nearest FileInfo (null when the device
                    // has no files) and the time difference in seconds from the session start.
                    var closestMatchingFile = NeoBeatEpisodeTimeCalculator.GetNearestFile(files, _livebornSession.GetNeoBeatSessionStartTimeUTC(), _livebornSession.UtcOffset);

                    DbEpisode episode = null;
                    // Only a recording within the allowed deviation is transferred; otherwise the
                    // popup shows a failure and the result stays null.
                    if (closestMatchingFile.NearEnough)
                    {
                        _fileTransferPopupViewModel.UpdateViewModelState(new FileTransferStatus()
                        {
                            SessionFileTransferMode = SessionFileTransferMode.NeoBeatFileTransferInProgress,
                            FileName = 
                                TimestampParser.GetDateWithOffsetFromTimeStamp(closestMatchingFile.FileInfo.TimeStamp, _livebornSession.UtcOffset).ToString(DateTimeDisplayFormat),
                            DeviceSerialNumber = chargingNeoBeat.SerialNumber
                        });

                        // Replaces the earlier cancel action for the duration of the transfer.
                        // Cancelling hides the popup, ends the wait with nothing saved and drops
                        // the connection, which ends TransferFilesAsync without further attempts.
                        _fileTransferPopupViewModel.RightButtonCommand = new Command(() =>
                        {
                            _fileTransferPopupViewModel.IsProgressPopupIsVisible = false;
                            episodeDownloadTaskCompletionSource.TrySetResult(null);
                            chargingNeoBeat.FileTransferCancelRequested = true;
                            StopScanningAndDisconnect();
                        });

                        // The estimator is passed to TransferFilesAsync and reports progress back
                        // through PropertyChanged.
                        var timeEstimator = new RemainingTimeEstimator(AppResources.CancellingFileTransfer, AppResources.FirmwareTimeRemaining);
                        // These notifications come from the transfer, so both updates are
                        // marshalled to the main thread before touching bound UI state.
                        timeEstimator.PropertyChanged += (estimatorSender, estimatorEventArg) =>
                        {
                            switch (estimatorEventArg.PropertyName)
                            {
                                case nameof(timeEstimator.EstimatedTimeRemainingFormatted):
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        _fileTransferPopupViewModel.TimeRemainingFormatted = timeEstimator.EstimatedTimeRemainingFormatted;
                                    });
                                    break;
                                case nameof(timeEstimator.SmoothProgress):
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        _transferProgressCallback.OnFileTransferProgressUpdated(timeEstimator.SmoothProgress);

                                    });
                                    break;
                                default:
                                    break;
                            }
                        };
                        // A one-item list is requested, so episodes[0] below is the contents of
                        // the matched file.
                        var episodes = await chargingNeoBeat.TransferFilesAsync(new List<FileInfo>() { closestMatchingFile.FileInfo }, timeEstimator, null);

                        Log.Debug("Got new file from NeoBeat, storing it into sqlite.");
                        // The alias is looked up by serial number and stored with the episode.
                        string alias = DependencyService.Get<LivebornSettings>().GetAlias(_serialNumber);
                        Zalrevel.NeoBeat.Files.Episode deviceEpisode = new Zalrevel.NeoBeat.Files.Episode(closestMatchingFile.FileInfo, episodes[0].FileContents, _serialNumber, alias, chargingNeoBeat.FirmwareVersion);
                        // Links the episode to the session through its Id string and marks it as
                        // downloaded from the device.
                        episode = new DbEpisode(deviceEpisode, chargingNeoBeat.FirmwareVersion, _livebornSession.Id.ToString()) { NeoBeatEpisodeDownloaded = true };

                        // The insert finishes before the source is completed, so the caller
                        // receives the episode only after it is stored.
                        await SessionDatabaseProvider.Database.InsertEpisode(episode);
                    }
                    else
                    {
                        // A null FileInfo means the device listed no files; otherwise the message
                        // shows session start in local time, the gap in seconds, the file's time,
                        // the file count and the configured maximum deviation.
                        string errorMessage = closestMatchingFile.FileInfo == null ?
                            AppResources.NeoBeatFileTransferFileNoFilesFound :
                            string.Format(AppResources.NeoBeatFileTransferFileNotCloseEnough,
                            _livebornSession.GetNeoBeatSessionStartTimeUTC().ToLocalTime().ToString(DateTimeDisplayFormat),
                            closestMatchingFile.TimeDifferenceInSeconds,
                            TimestampParser.GetDateWithOffsetFromTimeStamp(closestMatchingFile.FileInfo.TimeStamp, _livebornSession.UtcOffset).ToString(DateTimeDisplayFormat),
                            files.Count,
                            App.Settings.NeoBeatMaxTimeDeviationSeconds);
                        
                        // Logged only when a file existed, with details such as "900/" followed by
                        // the serial number for a 900 second gap.
                        if (closestMatchingFile.FileInfo != null)
                        {
                             Log.Info("neobeat_file_transfer_not_close_enough", new Dictionary<string, string>() { { "details", $"{closestMatchingFile.TimeDifferenceInSeconds}/{_serialNumber}" } });
                        }

                        _fileTransferPopupViewModel.UpdateViewModelState(new FileTransferStatus()
                        {
                            SessionFileTransferMode = SessionFileTransferMode.NeoBeatFileTransferFailed,
                            ErrorMessage = errorMessage
                        });

                        // The failure popup's button only hides the popup, because the finally
                        // block releases the connection.
                        _fileTransferPopupViewModel.RightButtonCommand = new Command(() =>
                        {
                            _fileTransferPopupViewModel.IsProgressPopupIsVisible = false;
                        });
                    }

                    // Completes the awaiting DownloadAndSaveFileAsync call. The result is null
                    // when no recording was near enough, so callers must treat null as "nothing
                    // saved".
                    episodeDownloadTaskCompletionSource.TrySetResult(episode);
                }
                catch (Exception ex)
                {
                        // Logged with the code NBFTR01 before deciding whether to show anything.
                        Log.Error("NeoBeat file transfer failed", ex, "NBFTR01");
                        // After a cancel the wait has already ended and the popup stays closed.
                        if (!episodeDownloadTaskCompletionSource.TrySetResult(null))
                        {
                            return;
                        }
                        // Shows the exception message inside the localized unexpected-error text.
                        _fileTransferPopupViewModel.UpdateViewModelState(new FileTransferStatus()
                        {
                            SessionFileTransferMode = SessionFileTransferMode.NeoBeatFileTransferFailed,
                            ErrorMessage = string.Format(AppResources.UnexpectedError, ex.Message)
                        });

                        _fileTransferPopupViewModel.RightButtonCommand = new Command(() =>
                        {
                            _fileTransferPopupViewModel.IsProgressPopupIsVisible = false;
                        });
                }
                finally
                {
                    // This runs on success, rejection and exception alike, so the link is always
                    // released, unless a later "Get data" owns the scan and the monitor by now.
                    // StopScanning is safe to repeat because removing a handler that is not
                    // attached has no effect.
                    if (episodeDownloadTaskCompletionSource == _episodeDownloadTaskCompletionSource)
                    {
                        StopScanningAndDisconnect();
                        _isConnecting = false;
                    }
                }
            }).SafeFireAndForget();
        }

        /// <summary>
        /// Resolves to null without scanning when Bluetooth permission is denied or Bluetooth is
        /// off; the enabled check runs only after permission is granted.
        /// </summary>
        internal async Task<DbEpisode> DownloadAndSaveFileAsync()
        {
            var permissionHelper = DependencyService.Get<IPermissionHelper>();
            if (await permissionHelper.CheckForBluetoothPermissionAsync() && await permissionHelper.CheckBluetoothEnabledAsync())
            {
                // A fresh source per call; a background task from an earlier call keeps completing
                // its own captured copy.
                _episodeDownloadTaskCompletionSource = new TaskCompletionSource<DbEpisode>();
                _fileTransferPopupViewModel.UpdateViewModelState(new FileTransferStatus() { SessionFileTransferMode = SessionFileTransferMode.NeoBeatFileTransferInitiated, DeviceSerialNumber = _serialNumber });
                // This cancel covers the wait before a device connects; after a match it is
                // replaced by the transfer cancel.
                _fileTransferPopupViewModel.RightButtonCommand = new Command(() =>
                {
                    _fileTransferPopupViewModel.IsProgressPopupIsVisible = false;
                    _episodeDownloadTaskCompletionSource.TrySetResult(null);
                    StopScanningAndDisconnect();
                });
                // A new Discoverer is created on every call, and the handlers are attached to it
                // before scanning starts.
                _discoverer = new Discoverer();

                _discoverer.DeviceDiscovered += Discoverer_DeviceDiscovered;
                _discoverer.DevicePutOnChargingStand += Discoverer_DeviceDiscovered;

                // Scanning is started without awaiting; the result arrives only through the
                // discovery handler or a cancel.
                _discoverer.CheckPermissionsAndStartScanning().SafeFireAndForget();

                // The awaiting caller resumes when the background handler sets a result, or
                // with null when the popup's cancel button is used.
                return await _episodeDownloadTaskCompletionSource.Task;
            }

            return null;
        }
    }
}
