/*
 * Base BLE wrapper for a NeoBeat: it connects with authentication, watches the adapter for this
 * device's disconnects and turns slow-data notifications into heart-rate readings. The firmware
 * version read or set here is shared with derived classes and is needed to parse heart rate.
 * Notifications arriving while the version is null are ignored. Disconnected is not raised while
 * IsReconnecting is true.
 */
using Zalrevel.BLE;
using Zalrevel.BLE.Authentication;
using static Zalrevel.NeoBeat.BLE;
using Zalrevel.NeoBeat.Commands;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Zalrevel.NeoBeat.Forms.BLE
{
    public class NeoBeat : AuthenticationDevice
    {
        /// <summary>
        /// Firmware at or above this version drops the link when leaving test mode.
        /// </summary>
        protected static readonly Version FirstVersionToDisconnectWhenExitingTestMode = new Version(1, 2, 6, 1);

        protected Version _lastReadFirmwareVersion;

        public Version FirmwareVersion { get { return _lastReadFirmwareVersion; } }

        public bool IsReconnecting { get; protected set; }

        public NeoBeat(IDevice device) : base(device) { }

        public event EventHandler<string /* error message */> Disconnected;

        public event EventHandler<HeartRateParametrized> HeartRateReceived;

        protected async Task ConnectAndAuthenticateAsync()
        {
            // Subscribed before connecting so a drop during authentication still reaches the
            // handler; it is detached again before the failure throws.
            _device.Adapter.DeviceDisconnected += Adapter_DeviceDisconnected;
            Log.Debug("Subscribed to disconnect events", "ConnectAndAuthenticateAsync");
            var status = await base.ConnectAndAuthenticateAsync();
            if (status != AuthenticationStatus.Authenticated)
            {
                Log.Error("Failed to authenticate to NeoBeat", null, "AUTHER01");
                DetachDisconnectEventHandler();
                throw new Exception("Failed to authenticate to NeoBeat");
            }
            Log.Debug("Connected and authenticated to NeoBeat", "ConnectAndAuthenticateAsync");
        }

        public async Task ConnectAndSubscribeToHeartRateAsync()
        {
            await ConnectAndAuthenticateAsync();
            _device.CharacteristicChanged += _device_CharacteristicChanged;
            var slowDataService = await _device.GetServiceAsync(NeoBeatSlowDataService);
            Log.Debug("Found slow data service", "ConnectAndSubscribeToHeartRateAsync");
            var slowDataCharacteristic = await slowDataService.GetCharacteristicAsync(NeoBeatSlowDataCharacteristic);
            Log.Debug("Found slow data characteristic", "ConnectAndSubscribeToHeartRateAsync");
            // The firmware is read before notifications start, so incoming readings can be parsed.
            _lastReadFirmwareVersion = await ReadFirmwareAsync();
            Log.Debug("Read firmware", "ConnectAndSubscribeToHeartRateAsync");
            await slowDataCharacteristic.StartUpdatesAsync(BleConstants.CharacteristicNotification.Notify);
        }

        private void _device_CharacteristicChanged(object sender, CharacteristicReadEventArgs e)
        {
            if (e.Characteristic.ID == NeoBeatSlowDataCharacteristic && _lastReadFirmwareVersion != null)
            {
                var heartRateMeasurement = new HeartRateParametrized(e.Characteristic.Value, _lastReadFirmwareVersion);
                Log.Debug($"Received heart rate from NeoBeat: {heartRateMeasurement}", "_device_CharacteristicChanged");
                HeartRateReceived?.Invoke(this, heartRateMeasurement);
            }
        }

        protected void DetachDisconnectEventHandler()
        {
            _device.Adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;
        }

        protected async Task ConnectWithoutAuthentication()
        {
            // Replaces _device with the instance the adapter returns; no disconnect handler is
            // attached.
            _device = await _device.Adapter.ConnectToDeviceAsync(_device);
        }

        public async Task<Version> ReadFirmwareAsync()
        {
            var service = await _device.GetServiceAsync(BleConstants.Service.DeviceInformation);
            var firmwareCharacteristic = await service.GetCharacteristicAsync(BleConstants.Characteristic.DeviceInformation.FirmwareRevisionString);
            var firmwareRevisionBytes = await firmwareCharacteristic.StartReadAsync();
            var firmwareVersion = firmwareRevisionBytes.Characteristic.Value.Aggregate(string.Empty, (current, b) => current + (char)b);

            _lastReadFirmwareVersion = new Version(firmwareVersion);
            return _lastReadFirmwareVersion;
        }

        private void Adapter_DeviceDisconnected(object sender, DeviceConnectionEventArgs e)
        {
            // Drops of other devices and drops during a reconnect are ignored; both handlers are
            // removed before Disconnected is raised.
            if (e.Device.ID == _device.ID && !IsReconnecting)
            {
                _device.CharacteristicChanged -= _device_CharacteristicChanged;
                DetachDisconnectEventHandler();
                Disconnected?.Invoke(this, e.ErrorMessage);
            }
        }
    }
}
