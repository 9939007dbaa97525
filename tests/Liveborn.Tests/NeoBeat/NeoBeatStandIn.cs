/*
 * Gives each NeoBeat test a temporary folder of monitor descriptions. The constructor creates the
 * folder, points NEOBEAT_STANDIN_DIR at it, starts Forms and registers the adapter and permission
 * services that Discoverer resolves, and Dispose clears the variable and deletes the folder.
 * Describe and Remove write and delete one JSON file per serial number, which lets tests change
 * monitors while scanning runs. DiscoverAsync and WithinAsync are the shared waits, one for
 * discovery and one for any task under a time limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util;

namespace Liveborn.Tests.NeoBeat
{
    /// <summary>
    /// Tests that describe monitors in NEOBEAT_STANDIN_DIR (one process-wide variable) run one at a time in this collection.
    /// </summary>
    [CollectionDefinition(Name)]
    public class NeoBeatStandInCollection
    {
        /// <summary>
        /// Test classes name this constant in their Collection attribute to join the group.
        /// </summary>
        public const string Name = "NeoBeat stand-in monitors";
    }

    /// <summary>
    /// A fresh monitor folder for one test, with Forms started and the phone services that
    /// Discoverer asks DependencyService for.
    /// </summary>
    public sealed class MonitorFolder : IDisposable
    {
        /// <summary>
        /// Camel-case naming keeps the JSON keys in the same lower-camel form that the anonymous
        /// descriptions use.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        public MonitorFolder()
        {
            // A new, uniquely named directory for each test, so descriptions never carry over
            // between tests.
            Path = Directory.CreateTempSubdirectory("neobeat-").FullName;
            // Set in the constructor, so the variable is in place before the test body starts.
            Environment.SetEnvironmentVariable("NEOBEAT_STANDIN_DIR", Path);
            Xamarin.Forms.Forms.Init(null, null);
            // Registered as singletons, so every lookup during the test gets the same instance.
            Xamarin.Forms.DependencyService.RegisterSingleton<IAdapterProvider>(new AdapterProvider());
            Xamarin.Forms.DependencyService.RegisterSingleton<IPermissionHelper>(new PermissionHelper());
        }

        public string Path { get; }

        /// <summary>
        /// Writes (or rewrites) the description of one monitor.
        /// </summary>
        public void Describe(object monitor)
        {
            // Reads serialNumber by reflection, so an object without that property fails here. The
            // serial also names the file, so describing the same serial again overwrites it.
            var serial = (string)monitor.GetType().GetProperty("serialNumber").GetValue(monitor);
            File.WriteAllText(System.IO.Path.Combine(Path, serial + ".json"), JsonSerializer.Serialize(monitor, JsonOptions));
        }

        public void Remove(string serialNumber)
        {
            // Deleting a file that is already gone is not an error, so removing a monitor twice is
            // harmless.
            File.Delete(System.IO.Path.Combine(Path, serialNumber + ".json"));
        }

        /// <summary>
        /// Scans as the app does until the monitor is reported (discovered or put on its stand).
        /// </summary>
        public static async Task<DiscoveredNeobeatViewModel> DiscoverAsync(string serialNumber)
        {
            using (var discoverer = new Discoverer())
            {
                var found = new TaskCompletionSource<DiscoveredNeobeatViewModel>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The same handler is attached to both events because a monitor may be reported
                // either as discovered or as put on its stand.
                EventHandler<DiscoveredNeobeatViewModel> handler = (sender, neoBeat) =>
                {
                    if (neoBeat.SerialNumber == serialNumber)
                    {
                        found.TrySetResult(neoBeat);
                    }
                };
                discoverer.DeviceDiscovered += handler;
                discoverer.DevicePutOnChargingStand += handler;
                // Fails at once if scanning could not start, rather than timing out ten seconds
                // later.
                Assert.True(await discoverer.CheckPermissionsAndStartScanning());
                // The discoverer is disposed once this returns, and the returned result is still
                // used for connecting afterwards.
                return await WithinAsync(found.Task, 10);
            }
        }

        public static async Task<T> WithinAsync<T>(Task<T> task, int seconds)
        {
            // The delay does not cancel the task. On timeout the assertion fails with a message
            // such as "Nothing within 5 s", and the task keeps running.
            var finished = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds)));
            Assert.True(finished == task, $"Nothing within {seconds} s");
            // Awaiting the finished task returns its result or rethrows its exception.
            return await task;
        }

        public void Dispose()
        {
            // The variable is cleared before the folder goes, and passing true to Delete removes
            // any remaining description files as well.
            Environment.SetEnvironmentVariable("NEOBEAT_STANDIN_DIR", null);
            Directory.Delete(Path, true);
        }

        private class AdapterProvider : IAdapterProvider
        {
            /// <summary>
            /// One adapter for the whole process, using low-latency scanning and returned for every
            /// request.
            /// </summary>
            private static readonly IAdapter Adapter = new Zalrevel.BLE.Droid.Adapter(Android.Bluetooth.LE.ScanMode.LowLatency, null);

            public IAdapter GetCurrentAdapter(List<string> scanFilterNameList)
            {
                // The name filter list is ignored.
                return Adapter;
            }
        }

        private class PermissionHelper : IPermissionHelper
        {
            /// <summary>
            /// Every check answers true at once, so Discoverer's permission and Bluetooth checks
            /// always pass.
            /// </summary>
            public Task<bool> CheckBluetoothEnabledAsync() => Task.FromResult(true);
            public Task<bool> CheckForBluetoothPermissionAsync() => Task.FromResult(true);
            public Task<bool> CheckStoragePermissionAsync() => Task.FromResult(true);
        }
    }
}
