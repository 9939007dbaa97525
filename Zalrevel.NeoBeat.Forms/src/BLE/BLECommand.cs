/*
 * Sends one command to a NeoBeat device over BLE and awaits its parsed reply. The command ID is
 * written to the command characteristic, optionally followed by a value encoded by ByteParser. Two
 * local callbacks then settle a shared TaskCompletionSource. The write-completed callback faults
 * it if the write failed. The characteristic-changed callback passes the first notification from
 * the response characteristic to VerifyResponse, which checks the response ID and stores the
 * parsed result. Both callbacks are subscribed before the write, and a timeout detaches both and
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Commands;

namespace Zalrevel.NeoBeat.Forms.BLE
{
    public class BLECommand
    {
        /// <summary>
        /// Only the command ID is sent: sendValue is false, so the default(T) value passed along is
        /// never encoded.
        /// </summary>
        public static async Task<T> SendCommandAsync<T>(Command<T> command, ChargingNeoBeat neoBeat, Version firmwareVersion = null, int timeoutMs = 35000)
        {
            return await SendCommandWithValueInternalAsync(command, neoBeat, false, default(T), timeoutMs, firmwareVersion);
        }

        public static async Task<T> SendCommandWithValueAsync<T, Z>(Command<T> command, ChargingNeoBeat neoBeat, Z value, Version firmwareVersion = null, int timeoutMs = 35000)
        {
            return await SendCommandWithValueInternalAsync(command, neoBeat, true, value, timeoutMs, firmwareVersion);
        }

        /// <summary>
        /// With the default retries of 1 there are at most two attempts, so with the default
        /// timeout a caller can wait about 70 seconds before the timeout exception reaches it.
        /// </summary>
        public static async Task<T> SendCommandWithValueInternalAsync<T, Z>(Command<T> command, ChargingNeoBeat neoBeat, bool sendValue, Z value, int timeoutMs, Version firmwareVersion, int retries = 1)
        {
            Log.Debug($"Running command: {command.Description} on thread: {Thread.CurrentThread.ManagedThreadId}");
            var taskCompletion = new TaskCompletionSource<T>();

            try
            {
                // Local functions capture command, neoBeat and taskCompletion. Each `-=` builds a
                // delegate with the same target and method, so it removes the handler added below.
                void ResponseCallback(object sender, CharacteristicReadEventArgs args)
                {
                    try
                    {
                        // Changes on any other characteristic are ignored and leave the handler
                        // subscribed, so it keeps waiting for the response characteristic.
                        if (args.Characteristic.ID != Zalrevel.NeoBeat.BLE.NeoBeatResponseCharacteristic) {
                            return;
                        }

                        // Unsubscribing before parsing means only the first response notification
                        // is handled for this attempt.
                        neoBeat.Device.CharacteristicChanged -= ResponseCallback;
                        VerifyResponse(args, command, taskCompletion, firmwareVersion);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed to execute response callback for command " + command.Description, ex, "CMDR01");
                        taskCompletion.TrySetException(ex);
                    }
                }

                void WriteCompleteCallback(object sender, WriteEventArgs args)
                {
                    try
                    {
                        // The write event fires once per attempt, so the handler removes itself on
                        // either status.
                        neoBeat.CommandCharacteristic.CharacteristicWriteCompleted -= WriteCompleteCallback;

                        if (args.Status != BleConstants.GattCallbackStatus.Success)
                        {
                            Log.Info("Command write status!=success: " + args.Status + " for command " + command.Description);

                            // A failed write gets no response, so the response handler is dropped
                            // too before the task is faulted.
                            neoBeat.Device.CharacteristicChanged -= ResponseCallback;

                            taskCompletion.TrySetException(new Exception("Failed to send command: " + args.Characteristic.StringValue));
                        }
                        else
                        {
                            // On success the task stays pending; only the response callback or the
                            // timeout finishes it.
                            Log.Debug("Command ran successfully: " + command.Description);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed to write command " + command.Description, ex, "CMDW01");
                        taskCompletion.TrySetException(ex);
                    }
                }

                neoBeat.Device.CharacteristicChanged += ResponseCallback;
                neoBeat.CommandCharacteristic.CharacteristicWriteCompleted += WriteCompleteCallback;

                if (sendValue)
                {
                    var list = new List<byte>();
                    // The frame starts with the two bytes of the command ID, for example ID 5
                    // gives 05 00 on a little-endian platform, followed by the value's bytes.
                    list.AddRange(BitConverter.GetBytes((ushort)command.CommandId));
                    // The encoder is looked up by the static type Z, not by the runtime type of
                    // value.
                    list.AddRange(ByteParser.ToByteArrayParsers[typeof(Z)](value));

                    neoBeat.CommandCharacteristic.Write(list.ToArray());
                }
                else
                {
                    neoBeat.CommandCharacteristic.Write(BitConverter.GetBytes((ushort)command.CommandId));
                }

                // The calling thread stays free until a callback completes the task or the
                // timeout passes.
                if (await Task.WhenAny(taskCompletion.Task, Task.Delay(TimeSpan.FromMilliseconds(timeoutMs))) != taskCompletion.Task)
                {
                    // Detaching both callbacks stops the timed-out attempt from touching its task
                    // once a retry has started.
                    neoBeat.CommandCharacteristic.CharacteristicWriteCompleted -= WriteCompleteCallback;
                    neoBeat.Device.CharacteristicChanged -= ResponseCallback;

                    // The task may have finished between WhenAny returning and this check;
                    // TrySetException would leave a finished task unchanged anyway.
                    if (!taskCompletion.Task.IsCompleted && !taskCompletion.Task.IsFaulted && !taskCompletion.Task.IsCanceled)
                    {
                        taskCompletion.TrySetException(new Exception("Timed out after " + timeoutMs + " ms..."));
                    }

                    if (retries > 0)
                    {
                        // The retry builds a fresh TaskCompletionSource and callbacks, with one
                        // fewer retry left.
                        return await SendCommandWithValueInternalAsync(command, neoBeat, sendValue, value, timeoutMs, firmwareVersion, retries - 1);
                    }
                }

                // Returns the parsed result or rethrows the fault. After the last timeout, the
                // timeout exception thrown here goes to the catch below, which logs it and
                // rethrows it.
                return await taskCompletion.Task;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to execute command " + command.Description, ex, "CMD01");
                // IsCompleted is also true for faulted tasks, so an earlier fault, such as a
                // timeout, is kept in place of the exception that reached this catch.
                if (!taskCompletion.Task.IsCompleted)
                {
                    taskCompletion.TrySetException(ex);
                }

                return await taskCompletion.Task;
            }
        }

        /// <summary>
        /// The first two bytes of the notified value must equal the command's ResponseId. Only then
        /// is the whole value, including those two bytes, handed to ParseResult with the firmware
        /// version.
        /// </summary>
        private static void VerifyResponse<T>(CharacteristicReadEventArgs args, Command<T> command, TaskCompletionSource<T> taskCompletion, Version firmwareVersion)
        {
            if (args.Status != BleConstants.GattCallbackStatus.Success)
            {
                taskCompletion.TrySetException(new Exception("Failed to receive response to command. Giving up: " + args.Status));
            }
            else
            {
                var responseId = BitConverter.ToUInt16(args.Characteristic.Value, 0);
                if (responseId != command.ResponseId)
                {
                    var message = "Unexpected command response. Expected: " + BitConverter.ToString(BitConverter.GetBytes(command.ResponseId)) + " got " + BitConverter.ToString(BitConverter.GetBytes(responseId)) + ".";
                    taskCompletion.TrySetException(new Exception(message));
                }
                else
                {
                    taskCompletion.SetResult(command.ParseResult(args.Characteristic.Value, firmwareVersion));
                }
            }
        }
    }
}
