// Stand-in for Zalrevel.NeoBeat.Commands.Command (the maker's NeoBeat library): one monitor command and the parser of its reply.
using System;

namespace Zalrevel.NeoBeat.Commands
{
    /// <summary>
    /// A command is written as its 2-byte id (little-endian), followed by its serialised value if
    /// it takes one. The reply starts with the 2-byte response id (the command id with bit 15
    /// set); its value starts at byte 2.
    /// </summary>
    public class Command<T>
    {
        private readonly Func<byte[], Version, T> _parse;

        public Command(ushort commandId, string description, Func<byte[], Version, T> parse)
        {
            CommandId = commandId;
            ResponseId = (ushort)(commandId | 0x8000);
            Description = description;
            _parse = parse;
        }

        public string Description { get; }
        public ushort CommandId { get; }
        public ushort ResponseId { get; }

        public T ParseResult(byte[] value, Version firmwareVersion)
        {
            return _parse(value, firmwareVersion);
        }

        public override string ToString()
        {
            return Description;
        }
    }

    /// <summary>
    /// The reply of a command that answers with its response id only.
    /// </summary>
    public class EmptyReturnValue
    {
    }

    /// <summary>
    /// Serialised as FileId (uint), NumberOfPackagesPerTransmission (byte), Filter (byte).
    /// </summary>
    public class TransferParameters
    {
        public uint FileId { get; set; }
        public int NumberOfPackagesPerTransmission { get; set; }
        public Files.FileStatus Filter { get; set; }
    }
}
