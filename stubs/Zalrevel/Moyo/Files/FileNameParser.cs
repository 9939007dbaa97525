// Stands in for Zalrevel.Moyo.Files' file-name time stamps (the maker's library, not served).
using System;
using System.Globalization;

namespace Zalrevel.Moyo.Files
{
    /// <summary>
    /// A Moyo names each episode file after its local start time, "yyyyMMdd_HHmmss" (e.g.
    /// 20261214_101530), and the same text is the Moyo time stamp the app stores and is launched with.
    /// </summary>
    public static class FileNameParser
    {
        public const string TimeStampFormat = "yyyyMMdd_HHmmss";

        public static string GetFileNameFromDateTime(DateTime dateTime)
        {
            return dateTime.ToString(TimeStampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Throws FormatException for text that is not a Moyo time stamp.
        /// </summary>
        public static DateTime GetLocalDateFromTimeStamp(string moyoTimeStamp)
        {
            var date = DateTime.ParseExact(moyoTimeStamp, TimeStampFormat, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(date, DateTimeKind.Local);
        }
    }
}
