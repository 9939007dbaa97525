/*
 * Holds the live state of one NeoBeat found in a BLE scan, for data binding. Identity and name
 * come from the IDevice. Mode, serial, signal quality, unread episodes, heart rate and firmware
 * are decoded from manufacturer advertisement bytes, and RSSI is smoothed. A scanner feeds each
 * new sighting through the Rssi setter, RefreshAdvertisementData and HasBeenSeen, and polls
 * RefreshStillActive so that time- and connection-based properties are re-read. Most setters raise
 * change only when the value differs, and they also raise change for the computed properties that
 * depend on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.BLE;
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms
{
    public class DiscoveredNeobeatViewModel : BindableObject
    {
        /// <summary>
        /// Start time used as the denominator base for RssiPerSecond.
        /// </summary>
        private readonly DateTime _created;
        private int _rssiValuesReceived;
        private bool _isInDfuMode;
        /// <summary>
        /// Window size for RSSI averaging: 5 on Android, 10 elsewhere. The setter drops the oldest
        /// entry as soon as the list reaches this count, so the list holds at most 4 or 9 readings.
        /// </summary>
        private readonly int _numberOfRssiToKeep = Xamarin.Forms.Device.RuntimePlatform == "Android" ? 5 : 10;
        /// <summary>
        /// Recent accepted RSSI readings, oldest first. Rssi is their average, and CloserThan
        /// compares them index by index.
        /// </summary>
        private readonly List<int> _lastRssis = new List<int>();
        private int _calculatedRssi;
        private DateTime _lastSeen;
        private NeoBeatMode _mode;
        private NeoBeatSignalQuality _signalQuality;
        private int _numberOfUnreadEpisodes;
        private int _heartRate;
        private Version _firmwareVersion;
        private string _serialNumber;
        private string _alias;

        /// <summary>
        /// Reads identity and name from the device, decides DFU mode from its display name, and
        /// decodes advertisement data only outside DFU mode. Rssi is assigned last so the first
        /// reading goes through the averaging setter.
        /// </summary>
        public DiscoveredNeobeatViewModel(IDevice device)
        {
            Id = device.ID;
            Device = device;
            _lastSeen = DateTime.UtcNow;
            _created = DateTime.UtcNow;
            Name = device.DisplayName;
            IsInDfuMode = NeoBeat.BLE.IsNeoBeatInDfuMode(device.DisplayName);

            if (!IsInDfuMode)
            {
                RefreshAdvertisementData(device.ManufacturerData.AdvertisementAndScanResponse,
                    device.ManufacturerData.AdvertisementAndScanResponseOffset);
            }

            Rssi = device.Rssi;
        }

        /// <summary>
        /// Leaves Device null, and IsConnected then returns false because the null-conditional
        /// state is null, not Connected.
        /// </summary>
        public DiscoveredNeobeatViewModel()
        {
        }

        /// <summary>
        /// Decodes the scan record from offset and assigns each field through its setter, so only
        /// fields whose values changed raise notifications.
        /// </summary>
        public void RefreshAdvertisementData(byte[] scanRecord, int offset)
        {
            NeoBeatAdvertisementPackage package = new NeoBeatAdvertisementPackage(scanRecord, offset);

            Mode = package.Mode;
            SerialNumber = package.SerialNumber;
            SignalQuality = package.SignalQuality;
            NumberOfUnreadEpisodes = package.UnreadEpisodes;
            HeartRate = package.HeartRate;
            FirmwareVersion = package.FirmwareVersion;
        }

        /// <summary>
        /// Diagnostic summary that also shows the raw count of RSSI readings received.
        /// </summary>
        public override string ToString()
        {
            return
                $"Mode: {Mode}, SQ: {SignalQuality}, HR: {HeartRate}, FW: {FirmwareVersion}, \nRSSI: {Rssi}, #Rssi: {_rssiValuesReceived}";
        }

        public Guid Id { get; }
        public string Name { get; private set; }

        public NeoBeatMode Mode
        {
            get { return _mode; }
            set
            {
                if (value != _mode)
                {
                    _mode = value;
                    OnPropertyChanged(nameof(Mode));
                    OnPropertyChanged(nameof(IsOnStand));
                    OnPropertyChanged(nameof(IsNotOnStand));
                }
            }
        }

        /// <summary>
        /// True when the advertised mode is Off outside DFU mode. Both this and IsNotOnStand are
        /// false in DFU mode, which is why Mode and IsInDfuMode both raise change for them.
        /// </summary>
        public bool IsOnStand => Mode == NeoBeatMode.Off && !IsInDfuMode;

        public bool IsNotOnStand => Mode != NeoBeatMode.Off && !IsInDfuMode;

        public bool IsInDfuMode
        {
            get { return _isInDfuMode; }
            set
            {
                if (value != _isInDfuMode)
                {
                    _isInDfuMode = value;
                    OnPropertyChanged(nameof(IsInDfuMode));
                    OnPropertyChanged(nameof(IsOnStand));
                    OnPropertyChanged(nameof(IsNotOnStand));
                    OnPropertyChanged(nameof(IsNotInDfuMode));
                }
            }
        }

        public bool IsNotInDfuMode => !IsInDfuMode;

        public IDevice Device { get; set; }

        public int LastRssi { get; private set; }
        public int RssiPerSecond { get; private set; }

        /// <summary>
        /// The getter returns the smoothed average, not the value last assigned; LastRssi keeps the
        /// raw reading.
        /// </summary>
        public int Rssi
        {
            get { return _calculatedRssi; }
            set
            {
                // The raw reading and the rate are updated for every value, including values the
                // averaging below rejects.
                LastRssi = value;

                _rssiValuesReceived += 1;
                // This is the number of readings since creation divided by the elapsed seconds,
                // truncated. For example, 25 readings in 10 s gives 2.
                // No time elapsed yet gives 0 rather than dividing by zero.
                var secondsSinceCreated = DateTime.UtcNow.Subtract(_created).TotalSeconds;
                RssiPerSecond = secondsSinceCreated > 0 ? (int) (_rssiValuesReceived / secondsSinceCreated) : 0;
                OnPropertyChanged(nameof(LastRssi));
                OnPropertyChanged(nameof(RssiPerSecond));

                // Only readings from -105 to -1 enter the average; until one is accepted Rssi
                // stays 0. Example on Android with -60, -62, -70, -64 kept: adding -66 makes five,
                // so -60 is removed, and the average -65.5 becomes -65 because the int cast
                // truncates toward zero.
                if (value < 0 && value >= -105)
                {
                    _lastRssis.Add(value);
                    if (_lastRssis.Count == _numberOfRssiToKeep)
                    {
                        _lastRssis.RemoveAt(0);
                    }
                    _calculatedRssi = (int) _lastRssis.Average();
                    OnPropertyChanged(nameof(Rssi));
                    OnPropertyChanged(nameof(RssiString));
                }
            }
        }

        public string RssiString => Rssi.ToString();

        public NeoBeatSignalQuality SignalQuality
        {
            get { return _signalQuality; }
            set
            {
                if (value != _signalQuality)
                {
                    _signalQuality = value;
                    OnPropertyChanged(nameof(SignalQuality));
                    OnPropertyChanged(nameof(HasHeartBeat));
                }
            }
        }

        /// <summary>
        /// True when a heart rate is advertised and the device is not connected. Connected is read
        /// live from Device.State, so RefreshStillActive raises change for this property as well.
        /// </summary>
        public bool HasHeartBeat => HeartRate > 0 && !Connected;

        public int NumberOfUnreadEpisodes
        {
            get { return _numberOfUnreadEpisodes; }
            set
            {
                if (value != _numberOfUnreadEpisodes)
                {
                    _numberOfUnreadEpisodes = value;
                    OnPropertyChanged(nameof(NumberOfUnreadEpisodes));
                    OnPropertyChanged(nameof(HasUnreadEpisodes));
                    OnPropertyChanged(nameof(HasReadEpisodes));
                }
            }
        }

        /// <summary>
        /// Compares the device state with Connected; a null Device gives false.
        /// </summary>
        public bool IsConnected()
        {
            return Device?.State == DeviceState.Connected;
        }

        public bool Connected => IsConnected();
        public bool HasUnreadEpisodes => NumberOfUnreadEpisodes > 0;
        public bool HasReadEpisodes => !HasUnreadEpisodes;

        public int HeartRate
        {
            get { return _heartRate; }
            set
            {
                if (value != _heartRate)
                {
                    _heartRate = value;
                    OnPropertyChanged(nameof(HeartRate));
                    OnPropertyChanged(nameof(HasHeartBeat));
                }
            }
        }

        public Version FirmwareVersion
        {
            get { return _firmwareVersion; }
            set
            {
                if (value != _firmwareVersion)
                {
                    _firmwareVersion = value;
                    OnPropertyChanged(nameof(FirmwareVersion));
                }
            }
        }

        /// <summary>
        /// Call on every sighting; it restarts the 10-second StillActive window.
        /// </summary>
        public void HasBeenSeen()
        {
            _lastSeen = DateTime.UtcNow;
            OnPropertyChanged(nameof(StillActive));
        }

        /// <summary>
        /// Raises change for properties that depend on the clock or on Device.State, which no
        /// setter covers, so it has to be polled.
        /// </summary>
        public void RefreshStillActive()
        {
            OnPropertyChanged(nameof(StillActive));
            OnPropertyChanged(nameof(Connected));
            OnPropertyChanged(nameof(HasHeartBeat));
        }

        /// <summary>
        /// True only when the smoothed RSSI values are at least 11 apart and most paired recent
        /// readings of this device are more than 5 stronger than the other's.
        /// </summary>
        public bool CloserThan(DiscoveredNeobeatViewModel other)
        {
            if (Math.Abs(Rssi - other.Rssi) < 11)
            {
                return false; //Not significantly closer
            }
            else
            {
                // Pairs readings by index from the oldest, up to the shorter list, and counts
                // pairs where this device is more than 5 stronger.
                int numberOfDiffs = 0;
                int comparableCount = Math.Min(_lastRssis.Count, other._lastRssis.Count);
                for (int i = 0; i < comparableCount; i++)
                {
                    if (_lastRssis[i] > other._lastRssis[i] + 5)
                    {
                        numberOfDiffs++;
                    }
                }
                // Integer division sets the bar. On Android 5*3/4 is 3, so 4 of at most 4 pairs
                // must qualify. Elsewhere 10*3/4 is 7, so 8 of at most 9 must qualify.
                return numberOfDiffs > _numberOfRssiToKeep * 3 / 4;
            }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                if (value != _serialNumber)
                {
                    _serialNumber = value;
                    OnPropertyChanged(nameof(SerialNumber));
                    // DisplayName falls back to the serial number, so it changes with it.
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        public string Alias
        {
            get { return _alias; }
            set
            {
                if (value != _alias)
                {
                    _alias = value;
                    OnPropertyChanged(nameof(Alias));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(AliasIsSet));
                    OnPropertyChanged(nameof(AliasIsNotSet));
                }
            }
        }

        public bool AliasIsSet => Alias != null;
        public bool AliasIsNotSet => Alias == null;
        /// <summary>
        /// Prefers the alias and falls back to the serial number. An empty alias still counts as
        /// set, because only null is tested.
        /// </summary>
        public string DisplayName => Alias ?? SerialNumber;

        /// <summary>
        /// True when HasBeenSeen, or construction, happened less than 10 seconds ago.
        /// </summary>
        public bool StillActive => DateTime.UtcNow.Subtract(_lastSeen).TotalMilliseconds < 10000.0;
    }
}
