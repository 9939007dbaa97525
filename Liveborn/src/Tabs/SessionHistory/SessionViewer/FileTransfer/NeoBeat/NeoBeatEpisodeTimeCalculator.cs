/*
 * Picks from a NeoBeat file list the file whose timestamp lies closest to a session start time
 * shifted by a UTC offset, and reports that gap in seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Files;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.NeoBeat
{
    public static class NeoBeatEpisodeTimeCalculator
    {
        public static NearestFile GetNearestFile(List<FileInfo> files, DateTime startTimeUtc, int utcOffSetMinutes)
        {
            // An empty list yields a null FileInfo, so NearEnough is false.
            if (!files.Any()) return new NearestFile();
            
            var localStartTimeDateTime = TimestampParser.GetDateWithOffset(startTimeUtc, utcOffSetMinutes);
            var startTimeStampUtc = TimestampParser.GetTimestampFromDateTime(localStartTimeDateTime);

            //Closest start timestamp
            var closestDiff = files.Min(file => GetTimestampDiff(startTimeStampUtc, file.TimeStamp));
            // When files tie, the first one in list order wins.
            var closestFile = files.First(file => GetTimestampDiff(startTimeStampUtc, file.TimeStamp) == closestDiff);
            
            return new NearestFile
            {
                TimeDifferenceInSeconds = closestDiff,
                FileInfo = closestFile
            };
        }

        private static long GetTimestampDiff(uint timestampA, uint timestampB)
        {
            // Widening to long before subtracting avoids uint wraparound: 100 minus 250 gives 150,
            // not about 4.29 billion.
            return Math.Abs((long)timestampA - timestampB);
        }

        public class NearestFile
        {
            public long TimeDifferenceInSeconds { get; set; }
            public FileInfo FileInfo { get; set; }

            /// <summary>
            /// True only when a file was found and its gap is at most the configured maximum.
            /// </summary>
            public bool NearEnough => FileInfo != null && TimeDifferenceInSeconds <= App.Settings.NeoBeatMaxTimeDeviationSeconds;
        }
    }
}
