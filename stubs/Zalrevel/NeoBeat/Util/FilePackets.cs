// Stand-in for the maker's file-transfer packet layout (Zalrevel.NeoBeat.Util).
using System;
using System.IO;

namespace Zalrevel.NeoBeat.Util
{
    /// <summary>
    /// A file part travels, and is kept, as its data packets: each a 2-byte packet number
    /// (ushort, little-endian, from 0) followed by up to PayloadSize data bytes; only the last
    /// packet may be shorter.
    /// </summary>
    public static class FilePackets
    {
        public const int PayloadSize = 128;
        public const int PacketSize = PayloadSize + 2;

        /// <summary>
        /// The data bytes of a part, without the packet numbers; null gives an empty array.
        /// </summary>
        public static byte[] Unpack(byte[] packets)
        {
            if (packets == null)
            {
                return new byte[0];
            }
            var data = new MemoryStream();
            for (var i = 0; i < packets.Length; i += PacketSize)
            {
                var length = Math.Min(PacketSize, packets.Length - i) - 2;
                if (length > 0)
                {
                    data.Write(packets, i + 2, length);
                }
            }
            return data.ToArray();
        }
    }
}
