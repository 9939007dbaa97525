/*
 * Downloads one episode file from a NeoBeat over BLE as a series of typed parts and returns them
 * as a BLENeoBeatEpisode. TransferFileFromNeoBeatAsync sends the transfer parameters.
 * GetPackageBatchAsync then writes the first-package command and waits on a TaskCompletionSource
 * that the BLE callbacks complete. ResponseCallback runs a small state machine over the
 * notifications: a start packet names the part type, data packets are collected, an end marker
 * stops collecting, and a trailer carries the CRC32 that is checked before the part is stored.
 * Storing the Event part finishes the transfer. The per-transfer fields are reset at the start of
 * each transfer and shared by the callbacks.
 */
namespace Zalrevel.NeoBeat.Forms.BLE
{
    using Zalrevel.BLE;
    using Zalrevel.NeoBeat.Commands;
    using Zalrevel.NeoBeat.Files;
    using global::NeoBeat.Util;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading.Tasks;

    public class BLEFileTransferService
    {
        private readonly ChargingNeoBeat _chargingNeoBeat;
        private readonly RemainingTimeEstimator _remainingTimeEstimator;
        private FileInfo _currentFile;

        /// <summary>
        /// Gap kept between the end of one transfer and the start of the next raw-data transfer,
        /// but only on devices flagged with HasFileTransferBug.
        /// </summary>
        private const int MinimumPauseBetweenFileTransfersMs = 10000;

        private Command<FilePackage> _command;
        private long _totalBytesToDownload;
        /// <summary>
        /// Bytes of earlier files in the overall job that are already downloaded. They are added to
        /// this file's content bytes when progress is computed.
        /// </summary>
        private long _totalBytesDownloadUntilNow;
        /// <summary>
        /// Replaced for each transfer. It is completed by ResponseCallback, WriteCallback, the
        /// catch in GetPackageBatchAsync or EndTransfer, whichever comes first.
        /// </summary>
        private TaskCompletionSource<BLENeoBeatEpisode> _taskCompletion;
        private Dictionary<FileType, byte[]> _fileContents;
        private Dictionary<FileType, uint> _fileCheckSums;
        private List<byte> _currentByteList;
        private int _packageNumber;
        private const int PackagesPerProgressUpdate = 10;
        /// <summary>
        /// Content bytes received in this transfer across all part types. Unlike _currentByteList,
        /// it is not cleared for each part.
        /// </summary>
        private int _totalByteCount;
        /// <summary>
        /// True between a part's start packet and its end marker. While it is true, every
        /// notification except the end marker is treated as data.
        /// </summary>
        private bool _gettingFileContents = false;
        private FileType _currentFileType;
        /// <summary>
        /// Every byte seen on the response characteristic for this file, headers and trailers
        /// included. It is reset per file and used only in log lines.
        /// </summary>
        private int _transferredBytes;

        /// <summary>
        /// Static, so the pause is measured across all instances. It is set only when an Event part
        /// completes a transfer.
        /// </summary>
        private static DateTime _previousFileTransferCompleted = DateTime.MinValue;

        public BLEFileTransferService(ChargingNeoBeat chargingNeoBeat, RemainingTimeEstimator remainingTimeEstimator)
        {
            _chargingNeoBeat = chargingNeoBeat;
            _remainingTimeEstimator = remainingTimeEstimator;
            // Subscribed for the lifetime of the service, so a disconnect cancels whatever
            // transfer is pending.
            _chargingNeoBeat.Disconnected += (sender, error) => EndTransfer();
        }

        /// <summary>
        /// Stops listening and ends the file being downloaded as cancelled; after a cancel or a
        /// dropped link no packet would complete it.
        /// </summary>
        public void EndTransfer()
        {
            DetachEventHandlers();
            _taskCompletion?.TrySetCanceled();
        }

        /// <summary>
        /// Returns the episode, or null when the transfer fails or is cancelled, because every
        /// exception is caught and logged below. That includes the TaskCanceledException raised
        /// after EndTransfer. The two byte totals only feed progress reporting.
        /// </summary>
        public async Task<BLENeoBeatEpisode> TransferFileFromNeoBeatAsync(FileInfo fileInfo, long totalBytesToDownload, long totalBytesDownloadUntilNow)
        {
            BLENeoBeatEpisode neoBeatEpisode = null;
            try
            {       
                await Task.Run(async () =>
                  {
                      if (_chargingNeoBeat.HasFileTransferBug)
                      {
                          double timeSince = DateTime.Now.Subtract(_previousFileTransferCompleted).TotalMilliseconds;
                          if (fileInfo.ContainsRawData && timeSince < MinimumPauseBetweenFileTransfersMs)
                          {
                              // Waits out the rest of the pause. For example, 3,500 ms after the
                              // last completion the wait is 10,000 - 3,500 = 6,500 ms. Files
                              // without raw data skip the wait.
                              var extraDelay = MinimumPauseBetweenFileTransfersMs - (int)timeSince;
                              Log.Debug($"Waiting {extraDelay} milliseconds before continuing.");
                              await Task.Delay(extraDelay);
                          }
                      }

                      var transferParameters = new TransferParameters
                      {
                          FileId = fileInfo.TimeStamp,
                          NumberOfPackagesPerTransmission = 4,
                          Filter = FileStatus.None
                      };

                      // Reset before the parameters command, so that the byte count and the file
                      // the callbacks read both belong to this file.
                      _transferredBytes = 0;
                      _currentFile = fileInfo;
                      await BLECommand.SendCommandWithValueAsync<EmptyReturnValue, TransferParameters>(DataTransferCommands.SetFileDataTransferParameters, _chargingNeoBeat, transferParameters, null, 35000);
                      await Task.Delay(25);
                      // Timed from after the parameters command, so the logged duration covers
                      // only the package download.
                      var start = DateTime.UtcNow;
                      Log.Debug($"Sent command to setup file transfer parameters", nameof(TransferFileFromNeoBeatAsync));
                      // Completes when the Event part arrives, or fails when EndTransfer ends it
                      // (cancel or dropped link).
                      neoBeatEpisode = await GetPackageBatchAsync(DataTransferCommands.GetFirstPackageOfFileData, totalBytesToDownload, totalBytesDownloadUntilNow,
                                                                  fileInfo.TimeStamp);
                      Log.Debug($"Finished getting file over BLE", nameof(TransferFileFromNeoBeatAsync));
                      var elapsedMs = DateTime.UtcNow.Subtract(start).TotalMilliseconds;
                      Log.Info("BLE_EPISODE_FILE_TRANSFERRED", new Dictionary<string, string>
                      {
                          { "DurationMs", elapsedMs.ToString(CultureInfo.InvariantCulture) },
                          { "Size", fileInfo.FileSize.ToString() },
                          { "FileId", fileInfo.TimeStamp.ToString() }
                      });
                  });
            }
            catch (Exception e)
            {
                Log.Error("Failed during file transfer", e, "FTR01");
            }

            return neoBeatEpisode;
        }

        /// <summary>
        /// Returns episode after fetching result from responseCallback
        /// </summary>
        private async Task<BLENeoBeatEpisode> GetPackageBatchAsync(Command<FilePackage> command, long totalBytesToDownload, long totalBytesDownloadUntilNow, uint fileTimeStamp)
        {
            // Resets all per-transfer state before any callback is attached, so nothing from a
            // previous file leaks into this one.
            _taskCompletion = new TaskCompletionSource<BLENeoBeatEpisode>();
            _fileContents = new Dictionary<FileType, byte[]>();
            _fileCheckSums = new Dictionary<FileType, uint>();
            _currentByteList = new List<byte>();
            _packageNumber = 0;
            _totalByteCount = 0;
            _gettingFileContents = false;
            _currentFileType = FileType.Unknown;

            _command = command;
            _totalBytesToDownload = totalBytesToDownload;
            _totalBytesDownloadUntilNow = totalBytesDownloadUntilNow;

            try
            {
                // Detaching first keeps a handler left over from an earlier transfer from being
                // subscribed twice, which would process each notification twice.
                DetachEventHandlers(fileTimeStamp);
                _chargingNeoBeat.Device.CharacteristicChanged += ResponseCallback;
                _chargingNeoBeat.CommandCharacteristic.CharacteristicWriteCompleted += WriteCallback;
                Log.Debug($"Attached event handlers for file {fileTimeStamp}", nameof(GetPackageBatchAsync));
                // The command id is sent as the two bytes BitConverter gives for a ushort, so it
                // uses the platform's byte order.
                _chargingNeoBeat.CommandCharacteristic.Write(BitConverter.GetBytes((ushort)command.CommandId));
                return await _taskCompletion.Task;
            }
            catch (Exception e)
            {
                Log.Error($"File transfer failed for file {fileTimeStamp}", e, "FT21");

                // No callback completes the task after a failed write, so it is failed here.
                DetachEventHandlers(fileTimeStamp);
                _taskCompletion.TrySetException(e);
                return await _taskCompletion.Task;
            }
        }

        /// <summary>
        /// Runs once per command write because it unsubscribes itself first. On a failed write it
        /// also stops listening for responses and fails the pending transfer. A successful write
        /// changes nothing, and the responses drive the rest.
        /// </summary>
        private void WriteCallback(object sender, WriteEventArgs args)
        {
            try
            {
                _chargingNeoBeat.CommandCharacteristic.CharacteristicWriteCompleted -= WriteCallback;

                if (args.Status != BleConstants.GattCallbackStatus.Success)
                {
                    Log.Info("Command write status!=success: " + args.Status + " for command " + _command.Description);

                    _chargingNeoBeat.Device.CharacteristicChanged -= ResponseCallback;
                    _taskCompletion.SetException(new Exception("Failed to send command: " + args.Characteristic.StringValue));
                }
            }
            catch (Exception e)
            {
                // Exceptions here are only logged. One example is SetException on a task that is
                // already complete.
                Log.Error("Failed to write command " + _command.Description, e, "CMD01");
            }
        }

       

        /// <summary>
        /// Reads the first two bytes of each notification as a ushort response code. The expected
        /// order for each part is a start packet, then data packets, then EndOfInternalFile, then
        /// the NoMorePackagesResponseCode trailer. Parts repeat until the Event part arrives.
        /// </summary>
        private void ResponseCallback(object sender, CharacteristicReadEventArgs args)
        {
            try
            {
                // Notifications from other characteristics are ignored and do not count toward
                // _transferredBytes.
                if (args.Characteristic.ID != Zalrevel.NeoBeat.BLE.NeoBeatResponseCharacteristic)
                {
                    return;
                }

                var responseBytes = args.Characteristic.Value;
                _transferredBytes += responseBytes.Length;
                ushort responseCode = BitConverter.ToUInt16(responseBytes, 0);
                // The collecting check comes first, so during a part only the end marker is
                // recognised and any other code is treated as data.
                if (_gettingFileContents)
                {
                    if (responseCode == DataTransferCommands.EndOfInternalFile)
                    {
                        _gettingFileContents = false;
                        Log.Debug($"End of file. Transferred bytes: {_transferredBytes}");
                    }
                    else
                    {
                        // The whole notification is stored, its first two bytes included, and the
                        // CRC below is computed over exactly these bytes.
                        _currentByteList.AddRange(responseBytes);
                        _totalByteCount += responseBytes.Length;
                        _packageNumber += 1;

                        // Don't update every time, UpdateRealProgress can be expensive
                        if (_packageNumber % PackagesPerProgressUpdate == 0)
                        {
                            // For example, 5,000 bytes of this file, 20,000 bytes before it and
                            // 100,000 overall give (5,000 + 20,000) / 100,000 = 0.25.
                            double progress = (_totalByteCount + _totalBytesDownloadUntilNow) / (double)_totalBytesToDownload;
                            _remainingTimeEstimator.UpdateRealProgress(progress);
                        }
                    }
                }
                else if (responseCode == DataTransferCommands.NoMorePackagesResponseCode)
                {
                    Log.Debug($"Finished receiving file-type {_currentFileType}, number of bytes: {_currentByteList.Count}");
                    var bytes = _currentByteList.ToArray();
                    // Trailer layout as read here: bytes 2 to 5 hold the file id, byte 6 the part
                    // type, and bytes 7 to 10 the expected CRC32.
                    var expected = BitConverter.ToUInt32(responseBytes, 7);
                    var actual = Crc32.Compute(bytes);
                    if (expected != actual)
                    {
                        Log.Error("Checksum failed for file transfer", null, "NEOCRC32", new Dictionary<string, string>
                        {
                            { "NeoBeat", _chargingNeoBeat.Device.ID.ToString() },
                            { "File type", _currentFileType.ToString() },
                            { "File size", _currentByteList.Count.ToString() }
                        });
                        // Thrown inside the callback; the catch below fails this transfer, so the
                        // caller retries the file.
                        throw new Exception($"CRC32 check failed for file id {BitConverter.ToUInt32(responseBytes, 2)}, type {(FileType)responseBytes[6]}");
                    }
                    Log.Debug($"CRC32 passed for file type {_currentFileType} ( {_currentFile.TimeStamp} )");
                    // Add throws if the same file type arrives twice in one transfer, which fails
                    // the transfer.
                    _fileContents.Add(_currentFileType, bytes);
                    _fileCheckSums.Add(_currentFileType, expected);

                    // Handlers are detached before the result is set, so later notifications no
                    // longer reach this instance.
                    if (_currentFileType == FileType.Event)
                    {  
                        DetachEventHandlers(_currentFile.TimeStamp);
                        // Progress is forced to 1.0 only when this file is the estimator's last
                        // part. Otherwise the next file continues from the current value.
                        if (_remainingTimeEstimator.TotalNumberOfParts == _remainingTimeEstimator.CurrentlyDownloadedParts)
                        {
                            _remainingTimeEstimator.UpdateRealProgress(1.0);
                        }

                        Log.Debug($"Finished. Transferred bytes: {_transferredBytes}");
                        _previousFileTransferCompleted = DateTime.Now;
                        _taskCompletion.SetResult(new BLENeoBeatEpisode(_fileContents, _fileCheckSums, _currentFile));
                    }

                    // Reset so that the next part's type comes only from its own start packet.
                    _currentFileType = FileType.Unknown;
                }
                else if (responseCode == DataTransferCommands.GetFirstPackageOfFileData.ResponseId)
                {
                    // The start packet itself is not stored. Its byte 6 carries the part type, in
                    // the same position as in the trailer.
                    _currentByteList.Clear();
                    _currentFileType = (FileType)responseBytes[6];
                    Log.Debug($"Starting to receive data for file-type {_currentFileType}");
                    _gettingFileContents = true;
                }
            }
            catch (Exception e)
            {
                // Any failure here, such as a CRC mismatch or a duplicate part type, stops
                // listening and fails the task. TrySetException does nothing if the task has
                // already finished.
                Log.Error("Failed to execute response callback for command " + _command.Description, e, "CMDR01");
                DetachEventHandlers(_currentFile.TimeStamp);
                _taskCompletion.TrySetException(e);
            }
        }

        /// <summary>
        /// Called before subscribing, on completion, on failure and from EndTransfer. fileTimeStamp
        /// only labels the log line.
        /// </summary>
        public void DetachEventHandlers(uint fileTimeStamp = 0)
        {
            _chargingNeoBeat.Device.CharacteristicChanged -= ResponseCallback;
            _chargingNeoBeat.CommandCharacteristic.CharacteristicWriteCompleted -= WriteCallback;
            Log.Debug($"Detached event handlers for file {fileTimeStamp}");
        }
    }
}
