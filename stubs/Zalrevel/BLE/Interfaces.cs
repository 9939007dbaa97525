// Stand-in for the maker's BLE abstraction (Zalrevel.BLE): adapter, device, service and characteristic.
using System;
using System.Threading.Tasks;

namespace Zalrevel.BLE
{
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected
    }

    public interface IAdapter
    {
        event EventHandler<DeviceConnectionEventArgs> DeviceConnectTimeout;
        event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected;
        event EventHandler<DeviceDiscoveredEventArgs> DeviceDiscovered;

        /// <summary>
        /// Runs until StopScanningForDevices; each advertisement heard raises DeviceDiscovered.
        /// </summary>
        Task StartScanningForDevices();
        void StopScanningForDevices();
        Task<IDevice> ConnectToDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid ID { get; }
        string DisplayName { get; }
        int Rssi { get; }
        DeviceState State { get; }
        ManufacturerData ManufacturerData { get; }
        IAdapter Adapter { get; }

        /// <summary>
        /// Raised for every notification of a characteristic whose updates are started.
        /// </summary>
        event EventHandler<CharacteristicReadEventArgs> CharacteristicChanged;

        Task<IService> GetServiceAsync(Guid serviceId);

        /// <summary>
        /// Drops the link; the adapter raises DeviceDisconnected.
        /// </summary>
        void Disconnect();
    }

    public interface IService
    {
        Guid ID { get; }
        Task<ICharacteristic> GetCharacteristicAsync(Guid characteristicId);
    }

    public interface ICharacteristic
    {
        Guid ID { get; }
        byte[] Value { get; }
        string StringValue { get; }

        /// <summary>
        /// Raised once per Write, with the GATT status of that write.
        /// </summary>
        event EventHandler<WriteEventArgs> CharacteristicWriteCompleted;

        void Write(byte[] data);
        Task StartUpdatesAsync(BleConstants.CharacteristicNotification notification);
        Task StopUpdates();
        Task<CharacteristicReadEventArgs> StartReadAsync();
    }
}
