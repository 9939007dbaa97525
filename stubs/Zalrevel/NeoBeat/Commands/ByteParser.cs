// Stand-in for Zalrevel.NeoBeat.Commands.ByteParser (the maker's NeoBeat library): serialises command values.
using System;
using System.Collections.Generic;

namespace Zalrevel.NeoBeat.Commands
{
    public static class ByteParser
    {
        /// <summary>
        /// Value serialisers by value type; multi-byte numbers are little-endian, a date is its
        /// monitor time stamp (see TimestampParser), a bool is one byte 0 or 1.
        /// </summary>
        public static Dictionary<Type, Func<object, byte[]>> ToByteArrayParsers { get; } = new Dictionary<Type, Func<object, byte[]>>
        {
            { typeof(byte), value => new[] { (byte)value } },
            { typeof(bool), value => new[] { (byte)((bool)value ? 1 : 0) } },
            { typeof(DateTime), value => BitConverter.GetBytes(TimestampParser.GetTimestampFromDateTime((DateTime)value)) },
            { typeof(TransferParameters), value =>
                {
                    var parameters = (TransferParameters)value;
                    var bytes = new byte[6];
                    BitConverter.GetBytes(parameters.FileId).CopyTo(bytes, 0);
                    bytes[4] = (byte)parameters.NumberOfPackagesPerTransmission;
                    bytes[5] = (byte)parameters.Filter;
                    return bytes;
                }
            }
        };

        internal static DateTime ToDateTime(byte[] reply, Version firmwareVersion)
        {
            return TimestampParser.GetDateWithOffsetFromTimeStamp(BitConverter.ToUInt32(reply, 2), 0);
        }

        internal static bool ToBool(byte[] reply, Version firmwareVersion)
        {
            return reply[2] != 0;
        }
    }
}
