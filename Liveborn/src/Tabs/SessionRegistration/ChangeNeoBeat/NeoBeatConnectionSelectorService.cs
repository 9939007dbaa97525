/*
 * Scans for monitors with a Discoverer and keeps the latest sighting for each serial number,
 * reporting changes through SeenNeoBeatsChanged. DeviceToConnectToDiscovered fires in one of two
 * ways. It fires at once when the locked serial turns connectable. With no lock, it fires after a
 * short delay for the strongest connectable monitor, which then becomes the locked one.
 * ManualOverrideSelectedNeoBeat sets the lock directly. CheckPermissionsAndStartScanning must run
 * before anything is seen, and Reset unhooks and disposes the discoverer while keeping the locked
 * serial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms;

namespace Liveborn.Tabs.SessionRegistration.ChangeNeoBeat
{
    public class NeoBeatConnectionSelectorService
    {
        /// <summary>
        /// The list itself is passed as the event argument, so subscribers see later changes to it.
        /// </summary>
        private readonly List<DiscoveredNeobeatViewModel> _seenNeoBeats = new List<DiscoveredNeobeatViewModel>();
            
        private Discoverer _discoverer;
        /// <summary>
        /// Gives monitors seen around the same time a chance to be compared before one is chosen.
        /// </summary>
        private const int MilliSecondsDecisionDelayAfterFirstSeenNeoBeat = 800;
        /// <summary>
        /// Set once a connect request has been raised by a lock match or by the automatic choice.
        /// Until Reset, it blocks any further automatic choice.
        /// </summary>
        private bool _hasConnectedToANeoBeat;

        public event EventHandler<DiscoveredNeobeatViewModel> DeviceToConnectToDiscovered;
        public event EventHandler<IEnumerable<DiscoveredNeobeatViewModel>> SeenNeoBeatsChanged;
        private string _lockedNeoBeatSerial;
        /// <summary>
        /// A null or empty serial means no lock, which allows the automatic choice.
        /// </summary>
        public bool IsLockedToNeoBeat => !string.IsNullOrEmpty(_lockedNeoBeatSerial);

        public string CurrentlySelectedNeoBeatSerial => _lockedNeoBeatSerial;
        
        public void Reset()
        {
            _seenNeoBeats.Clear();
            _hasConnectedToANeoBeat = false;

            if (_discoverer == null)
                return;
            _discoverer.DeviceDiscovered -= _discoverer_DeviceDiscovered;
            _discoverer.DeviceRemovedFromChargingStand -= _discoverer_DeviceRemovedFromChargingStand;
            _discoverer.DevicePutOnChargingStand -= DiscovererOnDevicePutOnChargingStand;
            _discoverer.DeviceNotSeenLastFewSeconds -= DiscovererOnDeviceNotSeenLastFewSeconds;
            _discoverer?.StopScanning();
            _discoverer?.Dispose();
            // Cleared so that a later CheckPermissionsAndStartScanning creates a fresh discoverer.
            _discoverer = null;
        }

        private void _discoverer_DeviceRemovedFromChargingStand(object sender, DiscoveredNeobeatViewModel neoBeat)
        {
            SeenNeoBeatsChanged?.Invoke(sender, _seenNeoBeats);
            HandleNeoBeatChanged(neoBeat);
        }

        public void CheckPermissionsAndStartScanning(string lockedNeoBeatSerial)
        {
            _lockedNeoBeatSerial = lockedNeoBeatSerial;
            _discoverer = new Discoverer();
            _discoverer.DeviceDiscovered += _discoverer_DeviceDiscovered;
            _discoverer.DeviceRemovedFromChargingStand += _discoverer_DeviceRemovedFromChargingStand;
            _discoverer.DevicePutOnChargingStand += DiscovererOnDevicePutOnChargingStand;
            _discoverer.DeviceNotSeenLastFewSeconds += DiscovererOnDeviceNotSeenLastFewSeconds;
            _discoverer.CheckPermissionsAndStartScanning().SafeFireAndForget();
        }

        private void DiscovererOnDeviceNotSeenLastFewSeconds(object sender, DiscoveredNeobeatViewModel e)
        {
            SeenNeoBeatsChanged?.Invoke(sender, _seenNeoBeats);
        }

        private void DiscovererOnDevicePutOnChargingStand(object sender, DiscoveredNeobeatViewModel e)
        {
            SeenNeoBeatsChanged?.Invoke(sender, _seenNeoBeats);
        }

        private void _discoverer_DeviceDiscovered(object sender, DiscoveredNeobeatViewModel neoBeat)
        {
            // A monitor in firmware-update mode advertises no serial number and is never connected.
            if (neoBeat.SerialNumber == null)
                return;

            lock (_seenNeoBeats)
            {
                // Keeps one entry per serial. The newest object replaces the earlier one, so the
                // Contains check in the mode handler stops replaced objects from acting.
                _seenNeoBeats.RemoveAll(n => n.SerialNumber == neoBeat.SerialNumber);
                _seenNeoBeats.Add(neoBeat);
            }
            
            // The alias is looked up in settings again on every sighting.
            neoBeat.Alias = App.Settings.GetAlias(neoBeat.SerialNumber);
            // The discoverer raises no event when a monitor turns Normal, so that change is
            // followed here, to pick a monitor taken into use after it was first seen.
            neoBeat.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(neoBeat.Mode) && neoBeat.Mode == NeoBeatMode.Normal && _seenNeoBeats.Contains(neoBeat))
                    _discoverer_DeviceRemovedFromChargingStand(this, neoBeat);
            };
            
            SeenNeoBeatsChanged?.Invoke(sender, _seenNeoBeats);
            HandleNeoBeatChanged(neoBeat);
        }

        private void HandleNeoBeatChanged(DiscoveredNeobeatViewModel neoBeat)
        {
            // A monitor that is inactive, not in Normal mode, or not bonded is ignored.
            if (!IsConnectable(neoBeat))
            {
                return;
            }
            
            // Override command has been invoked - attempt to connect to the locked device
            if (neoBeat.SerialNumber == _lockedNeoBeatSerial)
            {
                // This runs on every connectable sighting of the locked serial, not only the
                // first, and each one raises a connect request.
                _hasConnectedToANeoBeat = true;
                DeviceToConnectToDiscovered?.Invoke(this, neoBeat);
                return;
            }
            
            // Wait a little bit before deciding which neobeat to choose
            if (!IsLockedToNeoBeat && !_hasConnectedToANeoBeat)
                Task.Delay(MilliSecondsDecisionDelayAfterFirstSeenNeoBeat)
                    .ContinueWith(SelectNearestNeoBeat).SafeFireAndForget();
        }

        public static bool IsConnectable(DiscoveredNeobeatViewModel neoBeat)
        {
            // All three conditions must hold: still active, Normal mode, and the serial present
            // among the bonded monitors in settings.
            return neoBeat.StillActive && neoBeat.Mode == NeoBeatMode.Normal && App.Settings.BondedNeoBeats.ContainsKey(neoBeat.SerialNumber);
        }

        /// <summary>
        /// Runs on a thread-pool continuation, so DeviceToConnectToDiscovered may fire off the main
        /// thread. Each sighting within the delay schedules one; the first that finds a sensor
        /// decides, and the later ones, or those after a manual choice, leave it.
        /// </summary>
        private void SelectNearestNeoBeat(Task task)
        {
            DiscoveredNeobeatViewModel neoBeatToConnectTo;
            lock (_seenNeoBeats)
            {
                if (IsLockedToNeoBeat || _hasConnectedToANeoBeat)
                    return;

                // With A at -50 and B at -80, both connectable, A is chosen.
                neoBeatToConnectTo = _seenNeoBeats.Where(IsConnectable).OrderByDescending(nb => nb.Rssi).FirstOrDefault();

                if (neoBeatToConnectTo == null)
                    return;

                // Both fields are set inside the lock, so a check running at the same time returns
                // at the guard above.
                _hasConnectedToANeoBeat = true;
                _lockedNeoBeatSerial = neoBeatToConnectTo.SerialNumber;
            }
            // The events are raised after the lock is released.
            DeviceToConnectToDiscovered?.Invoke(this, neoBeatToConnectTo);
            SeenNeoBeatsChanged?.Invoke(this, _seenNeoBeats);
        }

        /// <summary>
        /// The serial must already be in the seen list, because First throws otherwise. The lock
        /// alone stops the automatic choice, without setting _hasConnectedToANeoBeat.
        /// </summary>
        public void ManualOverrideSelectedNeoBeat(string serialNumber)
        {
            _lockedNeoBeatSerial = serialNumber;
            DeviceToConnectToDiscovered?.Invoke(this, _seenNeoBeats.First(n => n.SerialNumber == serialNumber));
        }
    }
}
