// Stand-in for Zalrevel.NeoBeat.BLE (the maker's NeoBeat library): the monitor's GATT layout and firmware facts.
using System;

namespace Zalrevel.NeoBeat
{
    public static class BLE
    {
        public static Guid NeoBeatService { get; } = new Guid("6e4b0001-5a1c-4d2e-8f3b-1c9d7e2a4b01");
        public static Guid NeoBeatCommandCharacteristic { get; } = new Guid("6e4b0002-5a1c-4d2e-8f3b-1c9d7e2a4b01");
        public static Guid NeoBeatResponseCharacteristic { get; } = new Guid("6e4b0003-5a1c-4d2e-8f3b-1c9d7e2a4b01");
        public static Guid NeoBeatSlowDataService { get; } = new Guid("6e4b0101-5a1c-4d2e-8f3b-1c9d7e2a4b01");
        public static Guid NeoBeatSlowDataCharacteristic { get; } = new Guid("6e4b0102-5a1c-4d2e-8f3b-1c9d7e2a4b01");

        /// <summary>
        /// Firmware up to this version needs a pause between raw-data file transfers.
        /// </summary>
        public static Version LastVersionWithFileTransferBug { get; } = new Version(1, 2, 3, 0);

        /// <summary>
        /// A monitor in firmware-update (DFU) mode advertises under its boot loader's name, which
        /// contains "Dfu"; in that mode it sends no monitor advertisement.
        /// </summary>
        public static bool IsNeoBeatInDfuMode(string deviceDisplayName)
        {
            return deviceDisplayName != null && deviceDisplayName.IndexOf("Dfu", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
