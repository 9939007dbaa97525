/*
 * Holds the parts of one downloaded episode, their CRC32 values and the FileInfo that was
 * requested, and checks whether the contents plausibly belong to that file.
 * EpisodeMatchesAskedForFile applies its checks in a fixed order. It returns the first failure
 * with a reason, or a match with no message.
 */
namespace Zalrevel.NeoBeat.Forms.BLE
{
    using Zalrevel.BLE;
    using Zalrevel.NeoBeat.Commands;
    using Zalrevel.NeoBeat.Files;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Zalrevel.NeoBeat.Files.EventData;
    using Zalrevel.NeoBeat.Util;

    public class BLENeoBeatEpisode
    {
        public Dictionary<FileType, byte[]> FileContents { get; }
        public Dictionary<FileType, uint> FileCheckSums { get; }
        public FileInfo FileInfo { get; }

        public BLENeoBeatEpisode(Dictionary<FileType, byte[]> fileContents, Dictionary<FileType, uint> fileCheckSums, FileInfo fileInfo)
        {
            FileContents = fileContents;
            FileCheckSums = fileCheckSums;
            FileInfo = fileInfo;
        }

        /// <summary>
        /// Informs whether the episode actually matches the asked for file
        /// </summary>
        public EpisodeMatchCheckResult EpisodeMatchesAskedForFile()
        {
            if (FileContents == null)
            {
                return new EpisodeMatchCheckResult(false, "Missing contents.");
            }
            // Event and Parametrized must be present and non-empty. Accelerometer only needs to be
            // present, even as an empty array.
            if (IsEmpty(FileType.Event))
            {
                return new EpisodeMatchCheckResult(false, "Missing Event.");
            }
            if (IsEmpty(FileType.Parametrized))
            {
                return new EpisodeMatchCheckResult(false, "Missing Parametrized data.");
            }

            if (!FileContents.TryGetValue(FileType.Accelerometer, out var accelerometer))
            {
                return new EpisodeMatchCheckResult(false, "Missing Accelerometer data.");
            }
            var accelerometerBytes = accelerometer.Length;
            var ecgBytes = 0;
            if (FileContents.TryGetValue(FileType.Ecg, out var ecg) )
            {
                ecgBytes = ecg.Length;
            }

            // ECG is optional: an absent or empty ECG part passes, but a non-empty one shorter
            // than the accelerometer part fails.
            if (ecgBytes > 0 && ecgBytes < accelerometerBytes)
            {
                return new EpisodeMatchCheckResult(false,
                    $"Less ECG data({ecgBytes}) than Accelerometer data({accelerometerBytes}).");
            }

            // The Event part is known to be present and non-empty here because of the IsEmpty
            // check above.
            var eventData = new EventData(FileContents[FileType.Event]);
            if (eventData.Start != null)
            {
                // The file's timestamp, converted with offset 0, must equal the event start
                // exactly.
                var fileDate = TimestampParser.GetDateWithOffsetFromTimeStamp(FileInfo.TimeStamp, 0);
                if (fileDate != eventData.Start.Value)
                {
                    return new EpisodeMatchCheckResult(false,
                        $"Time not matching. FileInfo: {fileDate:o} EventData: {eventData.Start:o}");
                }
            }
            else if (FileInfo.ContainsRawData)
            {
                Log.Info("missing_event_date");
                var sum = FileContents.Sum(fc => fc.Value.Length);
                // The size difference, as a percentage of the requested size, must not exceed 10.
                // Asking for 1000 bytes and getting 880 gives 120 * 100 / 1000 = 12, which fails.
                // Getting 900 gives exactly 10, which passes.
                if (Math.Abs(FileInfo.FileSize - sum) * 100 / FileInfo.FileSize > 10)
                {
                    return new EpisodeMatchCheckResult(false,
                        $"File size diff too large. Asked for {FileInfo.FileSize}, got {sum}...");
                }
            }

            return new EpisodeMatchCheckResult(true, null);
        }

        private bool IsEmpty(FileType fileType)
        {
            // A missing key, a null array and a zero length all count as empty.
            return !FileContents.TryGetValue(fileType, out var value) || value == null || value.Length == 0;
        }
    }
}
