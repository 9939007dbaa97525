// Stand-in for the event arguments of the maker's BLE library (Zalrevel.BLE).
using System;

namespace Zalrevel.BLE
{
    public class CharacteristicReadEventArgs : EventArgs
    {
        public CharacteristicReadEventArgs(ICharacteristic characteristic, BleConstants.GattCallbackStatus status)
        {
            Characteristic = characteristic;
            Status = status;
        }

        public ICharacteristic Characteristic { get; }
        public BleConstants.GattCallbackStatus Status { get; }
    }

    public class WriteEventArgs : EventArgs
    {
        public WriteEventArgs(ICharacteristic characteristic, BleConstants.GattCallbackStatus status)
        {
            Characteristic = characteristic;
            Status = status;
        }

        public ICharacteristic Characteristic { get; }
        public BleConstants.GattCallbackStatus Status { get; }
    }

    public class DeviceConnectionEventArgs : EventArgs
    {
        public DeviceConnectionEventArgs(IDevice device, string errorMessage = null)
        {
            Device = device;
            ErrorMessage = errorMessage;
        }

        public IDevice Device { get; }
        public string ErrorMessage { get; }
    }

    public class DeviceDiscoveredEventArgs : EventArgs
    {
        public DeviceDiscoveredEventArgs(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; }
    }
}
