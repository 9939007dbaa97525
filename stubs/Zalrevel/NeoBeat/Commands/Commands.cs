// Stand-in for the command sets of the maker's NeoBeat library (Zalrevel.NeoBeat.Commands).
using System;
using Zalrevel.NeoBeat.Files;

namespace Zalrevel.NeoBeat.Commands
{
    public static class ConfigCommands
    {
        /// <summary>
        /// Replies with the monitor clock as a UTC date.
        /// </summary>
        public static Command<DateTime> GetRTCDateTime { get; } = new Command<DateTime>(0x0101, "Get RTC date time", ByteParser.ToDateTime);

        /// <summary>
        /// Takes a date (a Local one is converted to UTC) and replies with the clock as set.
        /// </summary>
        public static Command<DateTime> SetRTCDateTime { get; } = new Command<DateTime>(0x0102, "Set RTC date time", ByteParser.ToDateTime);

        public static Command<bool> GetLiveStreamingEnabled { get; } = new Command<bool>(0x0103, "Get live streaming enabled", ByteParser.ToBool);

        /// <summary>
        /// Stages the flag; it takes effect with CommitConfigData. Replies with the staged value.
        /// </summary>
        public static Command<bool> SetLiveStreamingEnabled { get; } = new Command<bool>(0x0104, "Set live streaming enabled", ByteParser.ToBool);

        /// <summary>
        /// true stores the staged configuration, false drops it; replies whether anything was stored.
        /// </summary>
        public static Command<bool> CommitConfigData { get; } = new Command<bool>(0x0105, "Commit config data", ByteParser.ToBool);
    }

    public static class DataTransferCommands
    {
        /// <summary>
        /// Take a FileStatus filter byte (None: any file) and reply with a FileInfo; after the
        /// last matching file the reply has status END_OF_QUEUE.
        /// </summary>
        public static Command<FileInfo> GetInfoForFirstEpisode { get; } = new Command<FileInfo>(0x0201, "Get info for first episode", FileInfo.Parse);
        public static Command<FileInfo> GetInfoForNextEpisode { get; } = new Command<FileInfo>(0x0202, "Get info for next episode", FileInfo.Parse);

        /// <summary>
        /// Chooses the file that GetFirstPackageOfFileData sends; the reply is an error response
        /// when no file has that id.
        /// </summary>
        public static Command<EmptyReturnValue> SetFileDataTransferParameters { get; } = new Command<EmptyReturnValue>(0x0203, "Set file data transfer parameters", (reply, firmware) => new EmptyReturnValue());

        /// <summary>
        /// Starts the transfer: per part a response [id][file id, uint][file type], its data
        /// packets (see Util.FilePackets), EndOfInternalFile, then NoMorePackagesResponseCode
        /// [file id][file type][CRC32 of the part's packets, uint]. The Event part comes last.
        /// </summary>
        public static Command<FilePackage> GetFirstPackageOfFileData { get; } = new Command<FilePackage>(0x0204, "Get first package of file data", FilePackage.Parse);

        public static ushort EndOfInternalFile { get; } = 0xFFFF;
        public static ushort NoMorePackagesResponseCode { get; } = 0xFFFE;
    }

    public static class TestCommands
    {
        /// <summary>
        /// Replies true; firmware from 1.2.6.1 on drops the link instead of replying.
        /// </summary>
        public static Command<bool> ExitTestMode { get; } = new Command<bool>(0x0301, "Exit test mode", ByteParser.ToBool);
    }
}
