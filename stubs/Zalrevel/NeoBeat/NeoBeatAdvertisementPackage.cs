// Stand-in for Zalrevel.NeoBeat.NeoBeatAdvertisementPackage (the maker's NeoBeat library): parses a monitor's advertisement.
using System;
using System.Text;

namespace Zalrevel.NeoBeat
{
    /// <summary>
    /// Manufacturer payload of a monitor, from the offset of its device-type byte:
    /// [0] device type, [1] mode, [2] signal quality (signed), [3] unread episodes,
    /// [4..5] heart rate (ushort, little-endian), [6..9] firmware major, minor, build, revision,
    /// [10] length n of the serial number, [11..10+n] serial number (ASCII).
    /// </summary>
    public class NeoBeatAdvertisementPackage
    {
        public NeoBeatAdvertisementPackage(byte[] scanRecord, int offset)
        {
            if (offset < 0 || scanRecord.Length < offset + 11 || scanRecord.Length < offset + 11 + scanRecord[offset + 10])
            {
                throw new ArgumentException("Not a complete monitor advertisement", nameof(scanRecord));
            }

            Mode = (NeoBeatMode)scanRecord[offset + 1];
            SignalQuality = (NeoBeatSignalQuality)(sbyte)scanRecord[offset + 2];
            UnreadEpisodes = scanRecord[offset + 3];
            HeartRate = BitConverter.ToUInt16(scanRecord, offset + 4);
            FirmwareVersion = new Version(scanRecord[offset + 6], scanRecord[offset + 7], scanRecord[offset + 8], scanRecord[offset + 9]);
            SerialNumber = Encoding.ASCII.GetString(scanRecord, offset + 11, scanRecord[offset + 10]);
        }

        public NeoBeatMode Mode { get; }
        public string SerialNumber { get; }
        public NeoBeatSignalQuality SignalQuality { get; }
        public int UnreadEpisodes { get; }
        public int HeartRate { get; }
        public Version FirmwareVersion { get; }
    }
}
