// Stand-in for Zalrevel.NeoBeat.Files.Episode and its parameter parser (the maker's NeoBeat library).
using System;
using System.Collections.Generic;
using Zalrevel.NeoBeat.Util;

namespace Zalrevel.NeoBeat.Files
{
    /// <summary>
    /// A downloaded episode; each part is kept as it travelled (see FilePackets), a missing part
    /// is empty.
    /// </summary>
    public class Episode
    {
        private readonly Dictionary<FileType, byte[]> _fileContents;

        public Episode(FileInfo fileInfo, Dictionary<FileType, byte[]> fileContents, string neoBeatSerialNo, string neoBeatAlias, Version firmwareVersion)
        {
            FileInfo = fileInfo;
            _fileContents = fileContents;
            NeoBeatSerialNo = neoBeatSerialNo;
            NeoBeatAlias = neoBeatAlias;
            FirmwareVersion = firmwareVersion;
        }

        public FileInfo FileInfo { get; }
        public string NeoBeatSerialNo { get; }
        public string NeoBeatAlias { get; }
        public Version FirmwareVersion { get; }

        public byte[] ECGData => Part(FileType.Ecg);
        public byte[] AccelerometerData => Part(FileType.Accelerometer);
        public byte[] ParameterData => Part(FileType.Parametrized);
        public byte[] EventData => Part(FileType.Event);

        private byte[] Part(FileType fileType)
        {
            return _fileContents.TryGetValue(fileType, out var bytes) && bytes != null ? bytes : new byte[0];
        }
    }

    public static class ParameterizedDataParser
    {
        /// <summary>
        /// The Parametrized part is a row of heart-rate samples, HeartRateParametrized.ByteLength
        /// bytes each.
        /// </summary>
        public static List<HeartRateParametrized> Parse(byte[] parameterData, Version firmwareVersion)
        {
            var data = FilePackets.Unpack(parameterData);
            var samples = new List<HeartRateParametrized>();
            for (var i = 0; i + HeartRateParametrized.ByteLength <= data.Length; i += HeartRateParametrized.ByteLength)
            {
                var sample = new byte[HeartRateParametrized.ByteLength];
                Array.Copy(data, i, sample, 0, sample.Length);
                samples.Add(new HeartRateParametrized(sample, firmwareVersion));
            }
            return samples;
        }
    }
}
