/*
 * Serializes Bluetooth sessions with a NeoBeat that is on its stand. AdjustTime and Link each take
 * one shared semaphore, run a connect, clock-sync and disconnect session on a background task, and
 * then record the device as bonded. A timer races that task, and whichever finishes first
 * completes a TaskCompletionSource that the caller awaits. A flag makes sure the semaphore is
 * released only once. Inside the session, the device clock is read and then set to UTC now, and
 * live streaming is switched on and committed if it was off.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;

#pragma warning disable 1998

namespace Liveborn.Tabs.Settings.NeoBeat {
    public class NeoBeatUpdateHelper {
        /// <summary>
        /// An initial count of 1 makes this a mutex shared by AdjustTime and Link, so a second call
        /// waits asynchronously until the first session or its timeout releases it.
        /// </summary>
        private readonly SemaphoreSlim _bleSemaphore = new SemaphoreSlim(1);

        public async Task AdjustTime(DiscoveredNeobeatViewModel neobeat) {
            // A device that is off the stand is skipped without touching the semaphore.
            if (!neobeat.IsOnStand) {
                return;
            }

            var tcs = new TaskCompletionSource<bool>();

            await _bleSemaphore.WaitAsync();

            var released = 0;

            // Exchange returns the previous value, so only the first caller sees 0 and releases.
            // For example, if the timeout fires first it turns 0 into 1 and releases, and the
            // later finally block sees 1 and does nothing, which keeps the semaphore count from
            // going above 1.
            void ReleaseSemaphore() {
                if (Interlocked.Exchange(ref released, 1) == 0)
                    _bleSemaphore.Release();
            }

            // Runs when the 5-second delay ends. If the session already completed it does nothing;
            // otherwise it frees the semaphore and unblocks the caller with false while the
            // background session may still be running.
            void HandleTimeout(Task task) {
                if (tcs.Task.IsCompleted)
                    return;

                ReleaseSemaphore();
                Log.Debug("Timeout: Released BLE semaphore " + neobeat.Alias + "/" + neobeat.SerialNumber, "AdjustTime");
                
                tcs.TrySetResult(false);
            }

            // Failsafe in case something goes wrong
            Task.Delay(5000).ContinueWith(HandleTimeout).SafeFireAndForget();

            Log.Debug("Acquired BLE semaphore for time-adjust: " + neobeat.Alias + "/" + neobeat.SerialNumber, "AdjustTime");
            
            // The session runs detached so that the timeout can release the caller even if a BLE
            // call never returns.
            Task.Run(async () => {
                try {
                    Log.Debug("Connecting to NeoBeat to adjust time", "AdjustTime");
                    await ConnectAndAdjustTimeAndDisconnect(neobeat);
                    // The bond ticks are read as the last clock set, so the refresh renews them.
                    MarkAsBondedIfNecessary(neobeat);
                }
                catch (Exception e) {
                    Log.Error("adjust_time_neobeat_failed", e, "LN07");
                }
                finally {
                    // Errors are only logged, so the task completes with true whether or not the
                    // session succeeded, and AdjustTime discards that value.
                    tcs.TrySetResult(true);
                    ReleaseSemaphore();
                    Log.Debug("Released BLE semaphore " + neobeat.Alias + "/" + neobeat.SerialNumber, "AdjustTime");
                }
            }).SafeFireAndForget();

            // Resumes when either the session ends or 5 seconds pass, whichever comes first.
            await tcs.Task;
        }

        /// <summary>
        /// Follows the same pattern as AdjustTime with a 35-second limit, but reports the outcome:
        /// true only if the session and the bonded mark finish without throwing, and false on an
        /// error, a timeout or a device off the stand.
        /// </summary>
        public async Task<bool> Link(DiscoveredNeobeatViewModel neobeat)  {
            if (!neobeat.IsOnStand) {
                return false;
            }

            await _bleSemaphore.WaitAsync();
            
            Log.Debug("Acquired BLE semaphore for linking " + neobeat.Alias + "/" + neobeat.SerialNumber, "Link");
            
            var tcs = new TaskCompletionSource<bool>();

            var released = 0;

            void ReleaseSemaphore() {
                if (Interlocked.Exchange(ref released, 1) == 0)
                    _bleSemaphore.Release();
            }

            void HandleTimeout(Task task) {
                if (tcs.Task.IsCompleted)
                    return;

                ReleaseSemaphore();
                Log.Debug("Timeout: Released BLE semaphore " + neobeat.Alias + "/" + neobeat.SerialNumber, "Link");
                
                tcs.TrySetResult(false);
            }

            // Failsafe in case something goes wrong
            Task.Delay(35000).ContinueWith(HandleTimeout).SafeFireAndForget();

            Task.Run(async () => {
                try {
                    await ConnectAndAdjustTimeAndDisconnect(neobeat);
                    MarkAsBondedIfNecessary(neobeat);
                    // Set after the bonded mark, so a true result means the setting was stored.
                    tcs.TrySetResult(true);
                }
                catch (Exception e) {
                    Log.Error("linking_neobeat_failed", e, "LN07");
                    tcs.TrySetResult(false);
                }
                finally {
                    ReleaseSemaphore();
                    Log.Debug("Released BLE semaphore " + neobeat.Alias + "/" + neobeat.SerialNumber, "Link");
                }
            }).SafeFireAndForget();

            return await tcs.Task;
        }

        private async Task ConnectAndAdjustTimeAndDisconnect(DiscoveredNeobeatViewModel neobeat) {
            var chargingNeoBeat = new ChargingNeoBeat(neobeat);
            
            Log.Info("update_helper.refresh.initiated", new Dictionary<string, string> {
                {"serial_number", neobeat.SerialNumber},
            }, "ConnectAndAdjustTimeAndDisconnect");
            
            try {
                await chargingNeoBeat.ConnectAndSetupCommandCharacteristicsAsync();
                Log.Info("update_helper.refresh.neobeat_connected", new Dictionary<string, string> {
                    {"serial_number", neobeat.SerialNumber},
                    {"firmware", neobeat.FirmwareVersion?.ToString()},
                }, "ConnectAndAdjustTimeAndDisconnect");

                await Task.Delay(25);
                
                // The device clock is read before it is overwritten so that its drift can be
                // logged.
                var oldTime = await BLECommand.SendCommandAsync<DateTime>(ConfigCommands.GetRTCDateTime, chargingNeoBeat);
                
                await Task.Delay(25);

                // Taken just before the write, so the logged difference stays close to the
                // correction actually applied.
                var newTime = DateTime.UtcNow;
                
                await BLECommand.SendCommandWithValueAsync(ConfigCommands.SetRTCDateTime, chargingNeoBeat, newTime, chargingNeoBeat.FirmwareVersion);

                await Task.Delay(50);

                // The diff is newTime minus the device time. For example, a device reading
                // 10:00:00.000 against a newTime of 10:00:02.250 gives 2250 ms, so a positive
                // value means the device clock was behind.
                Log.Info("NBCON01", new Dictionary<string, string> {
                    {"diff", $"{neobeat.SerialNumber}: {newTime.Subtract(oldTime).TotalMilliseconds} ms, newTime: {newTime:o}"},
                }, "ConnectAndAdjustTimeAndDisconnect");

                await EnableLiveStreamingIfNecessaryAsync(chargingNeoBeat, neobeat.SerialNumber);
            }
            finally {
                // Disconnect runs even when connecting or a command throws, and the exception
                // still reaches the caller's catch.
                await DisconnectAsync(chargingNeoBeat, neobeat.SerialNumber);
            }
        }
        /// <summary>
        /// Stores the serial number as bonded on every call without checking any prior state, then
        /// logs it.
        /// </summary>
        private static void MarkAsBondedIfNecessary(DiscoveredNeobeatViewModel neobeat) {
            App.Settings.MarkNeoBeatAsHasBonded(neobeat.SerialNumber);
            
            Log.Info("update_helper.refresh.marked_as_bonded", new Dictionary<string, string> {
                {"serial_number", neobeat.SerialNumber },
                {"firmware", neobeat.FirmwareVersion?.ToString()},
            }, "MarkAsBondedIfNecessary");
        }
        
        private static async Task EnableLiveStreamingIfNecessaryAsync(ChargingNeoBeat chargingNeoBeat, string serialNumber) {
            var liveStreamingEnabled = await BLECommand.SendCommandAsync<bool>(ConfigCommands.GetLiveStreamingEnabled, chargingNeoBeat, chargingNeoBeat.FirmwareVersion);

            Log.Info("update_helper.refresh.live_streaming_value_read_complete", new Dictionary<string, string> {
                {"serial_number", serialNumber},
                {"firmware", chargingNeoBeat.FirmwareVersion?.ToString()},
                {"read_live_streaming_value", liveStreamingEnabled.ToString()},
            }, "EnableLiveStreamingIfNecessaryAsync");
            
            // When streaming is already enabled, no write or commit is sent.
            if (!liveStreamingEnabled) {
                // Do not remove the delays below
                await Task.Delay(25);

                var writeLiveStreamingValueResult = await BLECommand.SendCommandWithValueAsync(ConfigCommands.SetLiveStreamingEnabled, chargingNeoBeat, true, chargingNeoBeat.FirmwareVersion);

                Log.Info("update_helper.refresh.live_streaming_value_write_complete", new Dictionary<string, string> {
                    {"serial_number", serialNumber},
                    {"firmware", chargingNeoBeat.FirmwareVersion?.ToString()},
                    {"write_live_streaming_value", writeLiveStreamingValueResult.ToString()},
                }, "EnableLiveStreamingIfNecessaryAsync");

                await Task.Delay(25);

                // The commit is sent only after the enable write, and both results are logged
                // without being checked.
                var commitConfigDataResult = await BLECommand.SendCommandWithValueAsync(ConfigCommands.CommitConfigData, chargingNeoBeat, true, chargingNeoBeat.FirmwareVersion);

                Log.Info("update_helper.refresh.commit_completed", new Dictionary<string, string> {
                    {"serial_number", serialNumber},
                    {"firmware", chargingNeoBeat.FirmwareVersion?.ToString()},
                    {"commit_complete_value", commitConfigDataResult.ToString()},
                }, "EnableLiveStreamingIfNecessaryAsync");
            }
        }
        
        /// <summary>
        /// Disconnect is synchronous, and the 25 ms pause afterwards means the caller, and so the
        /// semaphore release, resumes only after that pause.
        /// </summary>
        private static async Task DisconnectAsync(ChargingNeoBeat chargingNeoBeat, string serialNumber) {
            chargingNeoBeat.Disconnect();

            Log.Info("update_helper.refresh.neobeat_disconnected", new Dictionary<string, string> {
                {"serial_number", serialNumber},
                {"firmware", chargingNeoBeat.FirmwareVersion?.ToString()},
            }, "DisconnectAsync");

            await Task.Delay(25);
        }
    }
}
