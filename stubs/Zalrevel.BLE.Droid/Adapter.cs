// Stand-in for Zalrevel.BLE.Droid.Adapter (the maker's Android BLE adapter): the monitors in range are those described in NEOBEAT_STANDIN_DIR.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth.LE;

namespace Zalrevel.BLE.Droid
{
    /// <summary>
    /// Each *.json file in the folder named by NEOBEAT_STANDIN_DIR describes one monitor in range
    /// (see MonitorDescription); the folder is read again on every advertising round, so adding,
    /// editing or removing a file brings a monitor, changes what it advertises, or takes it out of
    /// range. Without the variable no monitor is in range.
    /// </summary>
    public class Adapter : IAdapter
    {
        public const string FolderVariable = "NEOBEAT_STANDIN_DIR";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        private readonly ConcurrentDictionary<string, (DateTime Written, StandInMonitor Monitor)> _monitors = new ConcurrentDictionary<string, (DateTime, StandInMonitor)>();
        private readonly List<string> _scanFilterNameList;
        private readonly int _advertisingIntervalMs;
        private readonly object _lock = new object();
        private readonly object _folderLock = new object();
        private CancellationTokenSource _scanning;
        private Task _scan = Task.CompletedTask;
        private Timer _linkSupervision;

        public Adapter(ScanMode scanMode, List<string> scanFilterNameList)
        {
            _scanFilterNameList = scanFilterNameList;
            _advertisingIntervalMs = scanMode == ScanMode.LowLatency ? 200 : scanMode == ScanMode.Balanced ? 500 : 1000;
        }

        public event EventHandler<DeviceConnectionEventArgs> DeviceConnectTimeout;
        public event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;

        /// <summary>
        /// Reports every advertising monitor (one not connected) once per round until stopped;
        /// a repeated start joins the running scan.
        /// </summary>
        public Task StartScanningForDevices()
        {
            lock (_lock)
            {
                if (_scanning == null)
                {
                    _scanning = new CancellationTokenSource();
                    _scan = Task.Run(() => ScanAsync(_scanning.Token));
                }
                return _scan;
            }
        }

        public void StopScanningForDevices()
        {
            lock (_lock)
            {
                _scanning?.Cancel();
                _scanning = null;
            }
        }

        public async Task<IDevice> ConnectToDeviceAsync(IDevice device)
        {
            await Task.Yield();
            var monitor = InRange().FirstOrDefault(m => m.ID == device.ID);
            if (monitor == null)
            {
                DeviceConnectTimeout?.Invoke(this, new DeviceConnectionEventArgs(device, "Device not in range"));
                throw new TimeoutException($"Connecting to {device.DisplayName} timed out");
            }
            monitor.Connect();
            // Connected monitors are watched even without a scan, so one leaving range drops its link.
            lock (_lock)
            {
                _linkSupervision = _linkSupervision ?? new Timer(_ => InRange(), null, 1000, 1000);
            }
            return monitor;
        }

        internal void RaiseDeviceDisconnected(IDevice device, string errorMessage)
        {
            DeviceDisconnected?.Invoke(this, new DeviceConnectionEventArgs(device, errorMessage));
        }

        private async Task ScanAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                foreach (var monitor in InRange().Where(m => m.State != DeviceState.Connected))
                {
                    if (_scanFilterNameList == null || _scanFilterNameList.Count == 0 || _scanFilterNameList.Contains(monitor.DisplayName))
                    {
                        DeviceDiscovered?.Invoke(this, new DeviceDiscoveredEventArgs(monitor));
                    }
                }
                try
                {
                    await Task.Delay(_advertisingIntervalMs, token);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Reads the folder: new and changed descriptions are taken in, a monitor whose file is
        /// gone drops its link and leaves. A file that does not parse keeps its last description.
        /// </summary>
        private List<StandInMonitor> InRange()
        {
            lock (_folderLock)
            {
                return ReadFolder();
            }
        }

        private List<StandInMonitor> ReadFolder()
        {
            var folder = Environment.GetEnvironmentVariable(FolderVariable);
            var files = string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? new string[0] : Directory.GetFiles(folder, "*.json");
            foreach (var gone in _monitors.Keys.Except(files).ToList())
            {
                if (_monitors.TryRemove(gone, out var left))
                {
                    left.Monitor.Leave();
                }
            }
            foreach (var file in files)
            {
                var written = File.GetLastWriteTimeUtc(file);
                if (_monitors.TryGetValue(file, out var known) && known.Written == written)
                {
                    continue;
                }
                try
                {
                    var description = JsonSerializer.Deserialize<MonitorDescription>(File.ReadAllText(file), JsonOptions);
                    if (known.Monitor == null)
                    {
                        known.Monitor = new StandInMonitor(this, description);
                    }
                    else
                    {
                        known.Monitor.Describe(description);
                    }
                    _monitors[file] = (written, known.Monitor);
                }
                catch (Exception e) when (e is IOException || e is JsonException || e is ArgumentException)
                {
                    Log.Error($"Monitor description {file} not read", e, "STANDIN02");
                }
            }
            return _monitors.Values.Select(m => m.Monitor).ToList();
        }
    }
}
