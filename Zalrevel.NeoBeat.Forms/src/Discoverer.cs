/*
 * Runs a BLE scan through the platform adapter from DependencyService and keeps one
 * DiscoveredNeobeatViewModel per device ID, taking only devices whose manufacturer data marks them
 * as NeoBeat. Callers start with CheckPermissionsAndStartScanning and then handle events.
 * DeviceDiscovered fires once per device when its smoothed RSSI reaches -100. The two
 * charging-stand events fire on mode changes to Off or Debriefing. DeviceNotSeenLastFewSeconds
 * fires from a one-second timer after 10 unseen seconds. StopScanning or Dispose ends the scan,
 * and the timer then stops on its next tick. The concurrent maps are used from both the adapter
 * callbacks and the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Forms.Util;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace Zalrevel.NeoBeat.Forms
{
    public class Discoverer : IDisposable
    {
        public event EventHandler<DiscoveredNeobeatViewModel> DeviceDiscovered;
        public event EventHandler<DiscoveredNeobeatViewModel> DevicePutOnChargingStand;

        public event EventHandler<DiscoveredNeobeatViewModel>
            DeviceNotSeenLastFewSeconds;

        public event EventHandler<DiscoveredNeobeatViewModel> DeviceRemovedFromChargingStand;

        /// <summary>
        /// Every relevant device seen since the last StartScanning, keyed by adapter ID. Entries
        /// leave only through RemoveInactiveDevices or a restart.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DiscoveredNeobeatViewModel> _discoveredDevices =
            new ConcurrentDictionary<Guid, DiscoveredNeobeatViewModel>();

        /// <summary>
        /// IDs already reported through DeviceDiscovered; the values are unused. Removing an ID
        /// lets that device be reported again.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, object> _ignoredDevices =
            new ConcurrentDictionary<Guid, object>();

        private readonly IAdapter _adapter;
        private readonly IPermissionHelper _permissionHelper;
        /// <summary>
        /// Per-device sighting count for the iOS cached-discovery filter. It is reset on
        /// disconnect, connect timeout, start and stop.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, int> _numberOfTimesDeviceSeen =
            new ConcurrentDictionary<Guid, int>();

        private bool _isDiscovering;
        /// <summary>
        /// Compared against the smoothed Rssi. A device first seen between -105 and -100 is tracked
        /// but not reported until its average reaches -100.
        /// </summary>
        private static readonly int MinimumRssi = -100;

        private const int
            NumberOfDiscoveriesBeforeCachingStopsOnIos = 3; //Only used on iOS, because we seem to get the discovereds cached

        /// <summary>
        /// Connect timeout and disconnect share one handler, which only resets that device's iOS
        /// sighting count.
        /// </summary>
        public Discoverer()
        {
            _permissionHelper = DependencyService.Get<IPermissionHelper>();
            _adapter = DependencyService.Get<IAdapterProvider>().GetCurrentAdapter(null);
            _adapter.DeviceConnectTimeout += _adapter_DeviceDisconnected;
            _adapter.DeviceDisconnected += _adapter_DeviceDisconnected;
        }

        public async Task<bool> CheckPermissionsAndStartScanning()
        {
            Log.Debug("Checking BLE and location Permissions", nameof(CheckPermissionsAndStartScanning));
            bool permissionsGranted = await CheckPermissions();
            if (permissionsGranted)
            {
                Log.Debug("Permissions okay. Starting BLE scan", nameof(CheckPermissionsAndStartScanning));
                StartScanning();
            }
            return permissionsGranted;
        }

        /// <summary>
        /// Checks that Bluetooth is enabled before checking permission, and returns false at the
        /// first failure.
        /// </summary>
        public async Task<bool> CheckPermissions()
        {
            Log.Debug("Checking BLE permission...", nameof(CheckPermissions));
            bool blePermissionGranted = await _permissionHelper.CheckBluetoothEnabledAsync();
            if (!blePermissionGranted)
            {
                Log.Debug("Warning: BLE is NOT enabled!", nameof(CheckPermissions));
                return false;
            }
            Log.Debug("BLE is enabled.", nameof(CheckPermissions));
            Log.Debug("Checking for bluetooth permission...", nameof(CheckPermissions));
            bool permissionGranted =
                await _permissionHelper.CheckForBluetoothPermissionAsync();
            if (!permissionGranted)
            {
                Log.Debug("Warning: no BLE permissions!", nameof(CheckPermissions));
                return false;
            }
            Log.Debug("Bluetooth permission is granted.", nameof(CheckPermissions));
            return true;
        }

        /// <summary>
        /// Clearing every map makes a restarted scan report each device again. Unsubscribing before
        /// subscribing leaves a single handler if the scan was already running.
        /// </summary>
        private void StartScanning()
        {
            _ignoredDevices.Clear();
            _discoveredDevices.Clear();
            _numberOfTimesDeviceSeen.Clear();
            _isDiscovering = true;
            _adapter.DeviceDiscovered -= _adapter_DeviceDiscovered;
            _adapter.DeviceDiscovered += _adapter_DeviceDiscovered;
            Log.Debug("Starting BLE scan", nameof(StartScanning));
            _adapter.StartScanningForDevices();

            // Returning false ends the timer, which happens on the first tick after StopScanning
            // or Dispose.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (_isDiscovering && !_isDisposed)
                {
                    RemoveInactiveDevices();
                }

                return _isDiscovering && !_isDisposed;
            });
        }

        private void _adapter_DeviceDiscovered(object sender, DeviceDiscoveredEventArgs e)
        {
            if (!_isDiscovering)
            {
                return;
            }

            IDevice foundDevice = e.Device;

            if (!IsRelevantDevice(foundDevice))
            {
                return;
            }

            if (Device.RuntimePlatform == Device.iOS && InCachedDiscoveryPeriod(foundDevice.ID))
            {
                return; //iOS has a tendency to get cached discoveries when the app first starts. If so we don't want to add it but we'll add it next time
            }

            // For a known device, the reading and sighting are recorded first, then the mode from
            // before the refresh is compared with the newly decoded one. Only a change to Off or
            // to Debriefing raises an event. DFU devices are not decoded, so their mode never
            // changes here.
            if (_discoveredDevices.TryGetValue(foundDevice.ID, out var discoveredDevice))
            {
                discoveredDevice.Rssi = foundDevice.Rssi;
                NeoBeatMode previousMode = discoveredDevice.Mode;
                discoveredDevice.HasBeenSeen();

                if (!discoveredDevice.IsInDfuMode)
                {
                    discoveredDevice.RefreshAdvertisementData(foundDevice.ManufacturerData.AdvertisementAndScanResponse,
                        foundDevice.ManufacturerData.AdvertisementAndScanResponseOffset);
                    if (previousMode != discoveredDevice.Mode)
                    {
                        if (discoveredDevice.Mode == NeoBeatMode.Off)
                        {
                            DevicePutOnChargingStand?.Invoke(this, discoveredDevice);
                        }
                        else if (discoveredDevice.Mode == NeoBeatMode.Debriefing)
                        {
                            DeviceRemovedFromChargingStand?.Invoke(this, discoveredDevice);
                        }
                    }
                }
            }
            else
            {
                // A new device is built with its first RSSI and stored, and then passes through
                // the same reporting check as a known one.
                discoveredDevice = new DiscoveredNeobeatViewModel(foundDevice);
                Log.Debug("Discovered new device: " + discoveredDevice.Name, nameof(_adapter_DeviceDiscovered));
                _discoveredDevices.TryAdd(foundDevice.ID, discoveredDevice);
            }

            // A device is reported at most once until it is forgotten or scanning restarts; its ID
            // is marked before the event is raised.
            if (_ignoredDevices.Keys.Contains(foundDevice.ID)) //Already reported this one
            {
                return;
            }

            if (discoveredDevice.Rssi >= MinimumRssi)
            {
                _ignoredDevices.TryAdd(foundDevice.ID, null);
                DeviceDiscovered?.Invoke(this, discoveredDevice);
            }
        }

        /// <summary>
        /// Rejects devices without manufacturer data before reading the device type.
        /// </summary>
        private bool IsRelevantDevice(IDevice device)
        {
            if (device.ManufacturerData == null)
            {
                return false;
            }

            return device.ManufacturerData.DeviceType == BleConstants.DeviceType.NeoBeat;
        }

        /// <summary>
        /// Refreshes each entry's time- and connection-based bindings. Devices not seen for 10
        /// seconds are then removed from both maps before the event is raised, so a returning
        /// device is reported as new. ConcurrentDictionary allows removal while it is being
        /// enumerated.
        /// </summary>
        private void RemoveInactiveDevices()
        {
            foreach (var discoveredDevice in _discoveredDevices)
            {
                discoveredDevice.Value.RefreshStillActive();
                if (!discoveredDevice.Value.StillActive)
                {
                    Log.Debug("Forgot device after not seeing it for a while: " + discoveredDevice.Value.SerialNumber,nameof(RemoveInactiveDevices));
                    _ignoredDevices.TryRemove(discoveredDevice.Key, out var _);
                    _discoveredDevices.TryRemove(discoveredDevice.Key, out var _);
                    DeviceNotSeenLastFewSeconds?.Invoke(this, discoveredDevice.Value);
                }
            }
        }

        private void _adapter_DeviceDisconnected(object sender, DeviceConnectionEventArgs e)
        {
            _numberOfTimesDeviceSeen.TryRemove(e.Device.ID, out var _);
        }

        /// <summary>
        /// The post-increment compares the old count, so counts 0 to 3 all pass the at-most-3 test.
        /// The first four sightings return true and are ignored, and the fifth is the first
        /// accepted. The count keeps rising until it is cleared.
        /// </summary>
        private bool InCachedDiscoveryPeriod(Guid deviceId)
        {
            if (!_numberOfTimesDeviceSeen.ContainsKey(deviceId))
            {
                _numberOfTimesDeviceSeen[deviceId] = 0;
            }

            return _numberOfTimesDeviceSeen[deviceId]++ <= NumberOfDiscoveriesBeforeCachingStopsOnIos;
        }

        /// <summary>
        /// Leaves the discovered view models in place; only the next StartScanning clears them. The
        /// timer sees the flag and stops on its next tick.
        /// </summary>
        public void StopScanning()
        {
            _isDiscovering = false;
            _adapter.DeviceDiscovered -= _adapter_DeviceDiscovered;
            _adapter.StopScanningForDevices();
            _ignoredDevices.Clear();
            _numberOfTimesDeviceSeen.Clear();
            Log.Debug("Stopping BLE scan", nameof(StopScanning));
        }

        #region IDisposable Support

        private bool
            _isDisposed = false; // To detect redundant calls. We shouldn't be disposing several times

        /// <summary>
        /// Stops the scan and removes all three adapter handlers, including the two added in the
        /// constructor. The flag turns later calls into no-ops and also stops the timer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                _isDiscovering = false;
                _adapter.StopScanningForDevices();
                _adapter.DeviceDiscovered -= _adapter_DeviceDiscovered;
                _adapter.DeviceConnectTimeout -= _adapter_DeviceDisconnected;
                _adapter.DeviceDisconnected -= _adapter_DeviceDisconnected;
                _isDisposed = true;
                Log.Debug("Disposed BLE discoverer.",nameof(Dispose));
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
