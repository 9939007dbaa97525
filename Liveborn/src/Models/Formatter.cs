using System;
using System.Globalization;

namespace Liveborn.Models
{
    public static class Formatter
    {
        /// <summary>
        /// Local date and time, e.g. "2020-01-20 15:05"; a UTC or unspecified value is taken as UTC
        /// and converted.
        /// </summary>
        public static string FormatDateTime(DateTime dateTime)
        {
            return dateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "mm:ss", or "hh:mm:ss" from one hour, as the library's formatter gives.
        /// </summary>
        public static string FormatTimeSpan(TimeSpan timeSpan)
        {
            return Zalrevel.NeoBeat.Forms.Util.Formatter.FormatSecondsToMinutesAndSeconds(timeSpan.TotalSeconds);
        }
    }
}
