// Stand-in for the episode file descriptions of the maker's NeoBeat library (Zalrevel.NeoBeat.Files).
using System;

namespace Zalrevel.NeoBeat.Files
{
    /// <summary>
    /// As a listing filter, None matches any file.
    /// </summary>
    public enum FileStatus : byte
    {
        None = 0,
        /// <summary>
        /// Still being recorded.
        /// </summary>
        Open = 1,
        Closed = 2,
        END_OF_QUEUE = 0xFF
    }

    public enum FileType : byte
    {
        Unknown = 0,
        Ecg = 1,
        Accelerometer = 2,
        Parametrized = 3,
        Event = 4
    }

    /// <summary>
    /// One episode on a monitor. Reply layout from byte 2: [2] FileStatus, [3..6] TimeStamp,
    /// [7..10] FileSize, [11..12] EpisodeLength, [13..14] PatientTime, [15] flags (bit 0: raw
    /// data), [16..17] ECG and [18..19] accelerometer sample frequency (Hz); little-endian.
    /// </summary>
    public class FileInfo
    {
        public FileStatus FileStatus { get; private set; }

        /// <summary>
        /// Start of the episode as a monitor time stamp; also the file's id.
        /// </summary>
        public uint TimeStamp { get; private set; }

        /// <summary>
        /// Bytes of all parts as they travel (packets with their numbers).
        /// </summary>
        public uint FileSize { get; private set; }

        /// <summary>
        /// Seconds recorded.
        /// </summary>
        public ushort EpisodeLength { get; private set; }

        /// <summary>
        /// Seconds of those with the sensor on a patient.
        /// </summary>
        public ushort PatientTime { get; private set; }

        public bool ContainsRawData { get; private set; }
        public int ECGSampleFrequency { get; private set; }
        public int AccelerometerSampleFrequency { get; private set; }

        public static FileInfo Parse(byte[] reply, Version firmwareVersion)
        {
            return new FileInfo
            {
                FileStatus = (FileStatus)reply[2],
                TimeStamp = BitConverter.ToUInt32(reply, 3),
                FileSize = BitConverter.ToUInt32(reply, 7),
                EpisodeLength = BitConverter.ToUInt16(reply, 11),
                PatientTime = BitConverter.ToUInt16(reply, 13),
                ContainsRawData = (reply[15] & 1) != 0,
                ECGSampleFrequency = BitConverter.ToUInt16(reply, 16),
                AccelerometerSampleFrequency = BitConverter.ToUInt16(reply, 18)
            };
        }

        public override string ToString()
        {
            return $"{FileStatus} id {TimeStamp} ({TimestampParser.GetDateWithOffsetFromTimeStamp(TimeStamp, 0):u}), {FileSize} bytes, {EpisodeLength} s, patient {PatientTime} s, raw {ContainsRawData}";
        }
    }

    /// <summary>
    /// The response that starts one part of a file transfer.
    /// </summary>
    public class FilePackage
    {
        public uint FileId { get; private set; }
        public FileType FileType { get; private set; }

        public static FilePackage Parse(byte[] reply, Version firmwareVersion)
        {
            return new FilePackage { FileId = BitConverter.ToUInt32(reply, 2), FileType = (FileType)reply[6] };
        }
    }
}
