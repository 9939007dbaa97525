// Stand-in for Zalrevel.NeoBeat.TimestampParser (the maker's NeoBeat library): the monitor's time stamps.
using System;

namespace Zalrevel.NeoBeat
{
    /// <summary>
    /// A monitor time stamp is the number of whole seconds since 1970-01-01 00:00 UTC (uint).
    /// </summary>
    public static class TimestampParser
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The time stamp as a date shifted by utcOffsetMinutes; with offset 0 it is the UTC date.
        /// </summary>
        public static DateTime GetDateWithOffsetFromTimeStamp(uint timeStamp, int utcOffsetMinutes)
        {
            var utc = Epoch.AddSeconds(timeStamp);
            return utcOffsetMinutes == 0 ? utc : GetDateWithOffset(utc, utcOffsetMinutes);
        }

        /// <summary>
        /// A UTC date shifted to the local time of the given offset (kind Unspecified).
        /// </summary>
        public static DateTime GetDateWithOffset(DateTime dateTimeUtc, int utcOffsetMinutes)
        {
            return DateTime.SpecifyKind(dateTimeUtc.AddMinutes(utcOffsetMinutes), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// A UTC date is taken as it is; a Local or Unspecified one is converted to UTC first.
        /// </summary>
        public static uint GetTimestampFromDateTime(DateTime dateTime)
        {
            return (uint)Math.Round(dateTime.ToUniversalTime().Subtract(Epoch).TotalSeconds);
        }
    }
}
