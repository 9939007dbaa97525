// Stand-in for the maker's manufacturer-data view of a BLE scan record (Zalrevel.BLE).
namespace Zalrevel.BLE
{
    /// <summary>
    /// Finds the manufacturer-specific AD structure (type 0xFF) in a raw advertisement plus scan
    /// response. Its data is a 2-byte company id, then the payload, whose first byte is the
    /// device type.
    /// </summary>
    public class ManufacturerData
    {
        private const byte ManufacturerSpecificType = 0xFF;

        public ManufacturerData(byte[] advertisementAndScanResponse)
        {
            AdvertisementAndScanResponse = advertisementAndScanResponse;
            AdvertisementAndScanResponseOffset = -1;
            var i = 0;
            while (i + 1 < advertisementAndScanResponse.Length)
            {
                int length = advertisementAndScanResponse[i];
                if (length == 0)
                {
                    break;
                }
                if (advertisementAndScanResponse[i + 1] == ManufacturerSpecificType && length >= 4 && i + length < advertisementAndScanResponse.Length)
                {
                    // Skips length, type and the 2-byte company id.
                    AdvertisementAndScanResponseOffset = i + 4;
                    DeviceType = (BleConstants.DeviceType)advertisementAndScanResponse[i + 4];
                    break;
                }
                i += length + 1;
            }
        }

        public byte[] AdvertisementAndScanResponse { get; }

        /// <summary>
        /// Index of the manufacturer payload (its device-type byte), or -1 when there is none.
        /// </summary>
        public int AdvertisementAndScanResponseOffset { get; }

        public BleConstants.DeviceType DeviceType { get; }
    }
}
