// Stand-in for Zalrevel.BLE.BleConstants (the maker's BLE library): GATT statuses, notification kinds and standard UUIDs.
using System;

namespace Zalrevel.BLE
{
    public static class BleConstants
    {
        public enum GattCallbackStatus
        {
            Success = 0,
            ReadNotPermitted = 2,
            WriteNotPermitted = 3,
            InsufficientAuthentication = 5,
            Failure = 257
        }

        public enum CharacteristicNotification
        {
            None,
            Notify,
            Indicate
        }

        /// <summary>
        /// First byte of the maker's manufacturer-specific advertisement payload.
        /// </summary>
        public enum DeviceType : byte
        {
            Unknown = 0,
            NeoBeat = 1
        }

        public static class Service
        {
            public static Guid DeviceInformation { get; } = FromShortUuid(0x180A);
        }

        public static class Characteristic
        {
            public static class DeviceInformation
            {
                public static Guid FirmwareRevisionString { get; } = FromShortUuid(0x2A26);
            }
        }

        /// <summary>
        /// Expands a 16-bit Bluetooth SIG UUID onto the base UUID.
        /// </summary>
        public static Guid FromShortUuid(ushort uuid)
        {
            return new Guid($"0000{uuid:x4}-0000-1000-8000-00805f9b34fb");
        }
    }
}
