/*
 * Pulls an episode file off a Moyo device over USB and stores it in the local SQLite database.
 * AcquireMoyoDataAndStoreToSqliteAsync runs a background sequence: a storage permission check,
 * rejection of an already-connected Moyo, a wait for a USB attach event, a wait for a storage
 * mount, then a fetch through IMoyoFileFetcher. Each step raises FileTransferStatusChanged, and
 * failures go through FailTask. The returned episode is null on cancellation or failure. A
 * per-call CancellationTokenSource is shared with CancelFileTransfer, which the popup buttons
 * invoke, and it is checked after each of the three awaited waits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Plugin.Settings;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Forms.Util;
using Liveborn.Localization;
using Zalrevel.Moyo.Files;
using Liveborn.Models.Db.Moyo;
using Liveborn.Upload;
using NeoBeat.Util;
using Xamarin.Forms;
using Liveborn.Moyo;
using Liveborn.Models.Db.LivebornMoyoLink;
using Zalrevel.Moyo.Usb;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.Moyo
{
    /// <summary>
    /// Implements IProgressDataUpdated so the file fetcher can push download progress into this
    /// instance's RemainingTimeEstimator.
    /// </summary>
    public class MoyoFileTransferService : IProgressDataUpdated
    {
        #region FIELDS

        /// <summary>
        /// Replaced on each acquisition call so CancelFileTransfer always cancels the current
        /// transfer; the null-conditional there covers a cancel before any acquisition has started.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Created in TransferStarted, or lazily in OnProgressDataUpdated if progress arrives
        /// first; only the TransferStarted instance has a PropertyChanged subscription that
        /// forwards values to the popup.
        /// </summary>
        private RemainingTimeEstimator _remainingTimeEstimator;

        private readonly FileTransferPopupViewModel _fileTransferPopupViewModel;
        private readonly ISessionViewerPopupCallback _transferProgressCallback;
        /// <summary>
        /// Resolved once in the constructor; its UsbDeviceAttached and MediaMounted events drive
        /// the two wait methods.
        /// </summary>
        private readonly IMoyoUsbManager _moyoUsbManager;

        /// <summary>
        /// Raised from the background task as well as from TransferStarted, so handlers can run off
        /// the main thread.
        /// </summary>
        public event EventHandler<FileTransferStatus> FileTransferStatusChanged;
        
        #endregion

        #region Constructor

        public MoyoFileTransferService(FileTransferPopupViewModel fileTransferPopupViewModel, ISessionViewerPopupCallback transferProgressCallback)
        {
            _fileTransferPopupViewModel = fileTransferPopupViewModel;
            _transferProgressCallback = transferProgressCallback;
            
            _moyoUsbManager = DependencyService.Get<IMoyoUsbManager>();
        }

        #endregion
        
        #region Methods

        /// <summary>
        /// The caller awaits a TaskCompletionSource that the background work completes, not the
        /// work itself. observationMoyoEpisodeLinkId chooses between updating an existing link row
        /// and inserting a new one.
        /// </summary>
        public async Task<DbMoyoEpisode> AcquireMoyoDataAndStoreToSqliteAsync(int? observationMoyoEpisodeLinkId, string moyoSerialNumber,
            DateTime episodeStartDateGuess, DateTime livebornEpisodeStart, Guid livebornSessionId, byte sessionType)
        {
            var taskCompletionSource = new TaskCompletionSource<DbMoyoEpisode>();
            // A fresh source per call, so a cancel from an earlier transfer does not carry over
            // into this one.
            _cancellationToken = new CancellationTokenSource();

            // Work runs off the calling thread so waiting for the USB attach and mount events does
            // not block the caller; an exception thrown inside fails the transfer through FailTask,
            // like the other failures, so the awaited result is always set.
            Task.Run(async () =>
            {
                FileTransferStatusChanged?.Invoke(
                    this,
                    new FileTransferStatus
                    {
                        SessionFileTransferMode = SessionFileTransferMode.MoyoFileTransferInitiated,
                        DeviceSerialNumber = moyoSerialNumber
                    }
                );
                
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The left button cancels the wait for the device, and the right one the
                    // later waits, before any file transfer has started.
                    _fileTransferPopupViewModel.LeftButtonCommand = new Command(CancelFileTransfer);
                    _fileTransferPopupViewModel.RightButtonCommand = new Command(CancelFileTransfer);
                });
                
                var hasPermission = await DependencyService.Get<IPermissionHelper>().CheckStoragePermissionAsync().ConfigureAwait(false);
                if (!hasPermission)
                {
                    FailTask("Missing permission to access USB", taskCompletionSource);
                    return;
                }

                // Only the first listed device is checked; an already attached Moyo fails fast
                // because the next step waits for a new attach event.
                var device = _moyoUsbManager.GetDevices().FirstOrDefault();
                if (device != null && device.IsMoyo)
                {
                    FailTask("Already connected to a device. Please disconnect and wait until prompted to connect it!", taskCompletionSource);
                    return;
                }

                // Resolves with the next attached device of any kind, or null once cancelled; the
                // cancellation check below runs before attachedUsb is read, so the null is never
                // dereferenced.
                var attachedUsb = await WaitForMoyoUsbAttachedAsync(_cancellationToken.Token).ConfigureAwait(false);

                if (_cancellationToken.IsCancellationRequested)
                {
                    // Cancellation completes with null without calling FailTask, so no failed
                    // status is raised or logged.
                    taskCompletionSource.TrySetResult(null);
                    return;
                }

                if (!attachedUsb.IsMoyo)
                {
                    FailTask("Device connected is NOT a Moyo", taskCompletionSource);
                    return;
                }

                if(attachedUsb.IsMoyoInConfigMode)
                {
                    FailTask("Moyo is in config mode, please reconnect WITHOUT holding down middle button.", taskCompletionSource);
                    return;
                }

                FileTransferStatusChanged?.Invoke(
                    this, 
                    new FileTransferStatus
                    {
                        SessionFileTransferMode = SessionFileTransferMode.MoyoWaitingForFileSystemMount
                    }
                );

                // Waits until the storage mounts or the transfer is cancelled.
                var moyoMountPath = await WaitForMoyoMountAsync(_cancellationToken.Token).ConfigureAwait(false);
                if (_cancellationToken.IsCancellationRequested)
                {
                    taskCompletionSource.TrySetResult(null);
                    return;
                }
                
                FileTransferStatusChanged?.Invoke(
                    this,
                    new FileTransferStatus
                    {
                        SessionFileTransferMode = SessionFileTransferMode.MoyoSearchingForFile
                    }
                );
                
                // The token and the mount path go to the fetcher, and this instance is passed so
                // the fetcher can report progress back.
                var moyoResponse = await DependencyService.Get<IMoyoFileFetcher>().GetFilesFromMoyoDeviceAsync(episodeStartDateGuess, livebornEpisodeStart, moyoSerialNumber, this, _cancellationToken.Token, moyoMountPath).ConfigureAwait(false);

                
                // Checked again because a cancel during the copy can still return a response;
                // cancellation takes precedence over whatever that response says.
                if (_cancellationToken.IsCancellationRequested)
                {
                    taskCompletionSource.TrySetResult(null);
                    return;
                }

                if (moyoResponse.StatusOk)
                {
                    // The episode and its link are saved before the ended status is raised, so
                    // listeners only see the end once storage is done.
                    var dbEpisode = await StoreEpisodeLocallyAndInitiateUpload(moyoResponse, livebornSessionId, sessionType, observationMoyoEpisodeLinkId).ConfigureAwait(false);

                    FileTransferStatusChanged?.Invoke(
                        this, 
                        new FileTransferStatus
                        {
                            SessionFileTransferMode = SessionFileTransferMode.NeoBeatFileTransferEnded,
                            ErrorMessage = moyoResponse.ErrorMessage
                        }
                    );

                    taskCompletionSource.SetResult(dbEpisode);
                }
                else
                {
                    FailTask(moyoResponse.ErrorMessage, taskCompletionSource, moyoResponse.GetLogMessage());
                }
            }).SafeFireAndForget(ex => FailTask(string.Format(AppResources.UnexpectedError, ex.Message), taskCompletionSource, ex.ToString()));
            
            return await taskCompletionSource.Task;
        }

        /// <summary>
        /// Resolves with the path from the next MediaMounted event, or null on cancellation; the
        /// handler unsubscribes itself, so only one mount is taken.
        /// </summary>
        private Task<string> WaitForMoyoMountAsync(CancellationToken cancellationToken)
        {
            var taskCompletionSource = new TaskCompletionSource<string>();
            
            void Handler(object sender, string mountPath)
            {
                _moyoUsbManager.MediaMounted -= Handler;
                taskCompletionSource.SetResult(mountPath);
            }

            _moyoUsbManager.MediaMounted += Handler;
            // If the token is already cancelled, Register runs the callback immediately, so the
            // wait completes at once with null.
            cancellationToken.Register(() =>
            {
                _moyoUsbManager.MediaMounted -= Handler;
                taskCompletionSource.TrySetResult(null);
            });
            
            return taskCompletionSource.Task;
        }



        /// <summary>
        /// Logs the message with optional extra detail, raises the failed status and rebinds the
        /// right button to CancelFileTransfer so it can close the popup. It then completes the
        /// caller's result with null.
        /// </summary>
        void FailTask(string errorMessage, TaskCompletionSource<DbMoyoEpisode> taskCompletionSource, string extraInfo = null)
        {
            Log.Info("MoyoFileTransferFailed", new Dictionary<string,string> { {"Message", errorMessage }, {"ExtraInfo", extraInfo } });

            FileTransferStatusChanged?.Invoke(
                this,
                new FileTransferStatus
                {
                    SessionFileTransferMode = SessionFileTransferMode.MoyoFileTransferFailed,
                    ErrorMessage = errorMessage
                }
            );

            Device.BeginInvokeOnMainThread(() =>
            {
                _fileTransferPopupViewModel.RightButtonCommand = new Command(CancelFileTransfer);
            });

            taskCompletionSource.SetResult(null);
            taskCompletionSource.TrySetResult(null);
        }

        /// <summary>
        /// Same pattern as WaitForMoyoMountAsync, but for UsbDeviceAttached; TrySetResult keeps an
        /// attach that arrives after cancellation has already set null from throwing.
        /// </summary>
        private Task<AttachedUsbDevice> WaitForMoyoUsbAttachedAsync(CancellationToken cancellationToken)
        {
            var taskCompletionSource = new TaskCompletionSource<AttachedUsbDevice>();

            void Handler(object sender, AttachedUsbDevice attachedUsbDevice)
            {
                taskCompletionSource.TrySetResult(attachedUsbDevice);
                _moyoUsbManager.UsbDeviceAttached -= Handler;
            }

            _moyoUsbManager.UsbDeviceAttached += Handler;

            cancellationToken.Register(() =>
            {
                _moyoUsbManager.UsbDeviceAttached -= Handler;
                taskCompletionSource.TrySetResult(null);
            });

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// The episode is inserted first so its Id exists for the link record. The link row given
        /// by observationMoyoEpisodeLinkId is then updated, or a new one inserted. Finally a
        /// background upload starts and the popup is marked ended.
        /// </summary>
        private async Task<DbMoyoEpisode> StoreEpisodeLocallyAndInitiateUpload(
            MoyoFileResponse moyoResponse, 
            Guid livebornSession, 
            byte sessionType,
            int? observationMoyoEpisodeLinkId)
        {
            //Saving moyo episode to Db
            var dbEpisode = new DbMoyoEpisode(moyoResponse.MoyoData, livebornSession, sessionType, DependencyService.Get<ITimeZoneProvider>());
            await MoyoSessionDatabaseProvider.Database.InsertSession(dbEpisode);
            
            // The link is recorded as downloaded but not uploaded. MoyoSessionTimeStamp is the
            // episode start converted from UTC to local time and formatted by FileNameParser.
            var moyoSessionLivebornSession = new DbMoyoSessionLivebornSession
            {
                LivebornSessionId = livebornSession.ToString(),
                MoyoSessionId = dbEpisode.Id,
                MoyoSerialNumber = dbEpisode.MoyoSerialNumber,
                MoyoSessionTimeStamp = FileNameParser.GetFileNameFromDateTime(dbEpisode.EpisodeStartUTC.ToLocalTime()),
                MoyoSessionDownloaded = true,
                MoyoSessionUploaded = false
            };
            

            // With an Id, the existing row is overwritten instead of adding a second link for the
            // same observation.
            if (observationMoyoEpisodeLinkId.HasValue)
            {
                moyoSessionLivebornSession.Id = observationMoyoEpisodeLinkId.Value;
                await MoyoSessionLivebornSessionDatabaseProvider.Database.UpdateMoyoLivebornLinkAsync(moyoSessionLivebornSession);
            }
            else
            {
                await MoyoSessionLivebornSessionDatabaseProvider.Database.InsertMoyoLivebornLinkAsync(moyoSessionLivebornSession);
            }
           
            
            //starting upload of all compeleted (unIntibialised) sessions in the background
            DependencyService.Get<UploadManager>().UploadCompleteMoyoSessionsInBackgroundIfLoggedInAsync().SafeFireAndForget();
            
            // Set directly on the view model, in addition to the status event the caller raises
            // after this returns.
            _fileTransferPopupViewModel.UpdateViewModelState(new FileTransferStatus { SessionFileTransferMode = SessionFileTransferMode.MoyoFileTransferEnded });

            return dbEpisode;
        }

        /// <summary>
        /// Raises the in-progress status with file name and serial, and points the right button at
        /// CancelFileTransfer for the running copy. It then builds a new estimator whose changes
        /// are marshalled to the main thread: formatted time goes to the popup and SmoothProgress
        /// to the session viewer callback.
        /// </summary>
        public void TransferStarted(string episodeName, string moyoSerialNumber)
        {
            FileTransferStatusChanged?.Invoke(
                this,
                new FileTransferStatus
                {
                    SessionFileTransferMode = SessionFileTransferMode.MoyoFileTransferInProgress,
                    FileName = episodeName,
                    DeviceSerialNumber = moyoSerialNumber
                }
            );
            
            Device.BeginInvokeOnMainThread(() =>
            {
                _fileTransferPopupViewModel.RightButtonCommand = new Command(() =>
                {
                    CancelFileTransfer();
                });
            });

            _remainingTimeEstimator = new RemainingTimeEstimator(
                AppResources.CancellingFileTransfer, AppResources.FirmwareTimeRemaining,
                numberOfParts: 1, showSmoothProgress: false);

            
            // The handler reads the field, not a captured local, so it always uses whichever
            // estimator is current.
            _remainingTimeEstimator.PropertyChanged += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    switch (e.PropertyName)
                    {
                        case nameof(_remainingTimeEstimator.EstimatedTimeRemainingFormatted):
                            _fileTransferPopupViewModel.TimeRemainingFormatted = _remainingTimeEstimator.EstimatedTimeRemainingFormatted;
                            Log.Debug(_fileTransferPopupViewModel.TimeRemainingFormatted);
                            return;
                        case nameof(_remainingTimeEstimator.SmoothProgress):
                            _transferProgressCallback.OnFileTransferProgressUpdated(_remainingTimeEstimator.SmoothProgress);
                            return;
                    }
                });
            };
        }

        /// <summary>
        /// Cancelling the shared token ends any pending attach or mount wait with null and reaches
        /// the fetcher through the token it was given; the popup is hidden on the main thread.
        /// </summary>
        void CancelFileTransfer()
        {
            Log.Info("moyo_file_download_cancelled");

            _cancellationToken?.Cancel();

            Device.BeginInvokeOnMainThread(() =>
            {
                _fileTransferPopupViewModel.IsProgressPopupIsVisible = false;
            });

            // After half a second the estimator is driven to full progress; the null-conditional
            // covers a cancel made before any transfer created one.
            Task.Delay(500).ContinueWith((arg) => {

                _remainingTimeEstimator?.UpdateRealProgress(1);
            });
        }

        #endregion

        /// <summary>
        /// If progress arrives before TransferStarted, a bare estimator with no PropertyChanged
        /// subscription is created. Values are tracked, but nothing reaches the popup until
        /// TransferStarted replaces it.
        /// </summary>
        public void OnProgressDataUpdated(double currentProgress)
        {
            if (_remainingTimeEstimator == null)
                _remainingTimeEstimator = new RemainingTimeEstimator(
                    AppResources.CancellingFileTransfer, AppResources.FirmwareTimeRemaining,
                    numberOfParts: 1, showSmoothProgress: false);

            // currentProgress is passed through unchanged; CancelFileTransfer passes 1 to this
            // same method to mark completion.
            _remainingTimeEstimator.UpdateRealProgress(currentProgress);
        }
    }
}
