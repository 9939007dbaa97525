// Stand-in for the event-file parsers of the maker's NeoBeat library (Zalrevel.NeoBeat.Files.EventData).
using System;
using System.Collections.Generic;
using System.Text;
using Zalrevel.NeoBeat.Util;

namespace Zalrevel.NeoBeat.Files.EventData
{
    public enum EventDataType : byte
    {
        FWVERSION = 1,
        LIVE_STREAM = 2,
        POST_RESULT = 3,
        BATTERY_VOLTAGE = 4,
        INACTIVITY = 5
    }

    /// <summary>
    /// The Event part (see FilePackets) holds: [0..3] episode start as a monitor time stamp (0:
    /// unknown), then entries of [EventDataType][length n][n ASCII bytes of the value].
    /// </summary>
    public class EventData
    {
        public EventData(byte[] eventFileContents)
        {
            var data = FilePackets.Unpack(eventFileContents);
            var start = data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0u;
            Start = start == 0 ? (DateTime?)null : TimestampParser.GetDateWithOffsetFromTimeStamp(start, 0);
            Entries = new List<KeyValuePair<EventDataType, string>>();
            for (var i = 4; i + 2 <= data.Length && i + 2 + data[i + 1] <= data.Length; i += 2 + data[i + 1])
            {
                Entries.Add(new KeyValuePair<EventDataType, string>((EventDataType)data[i], Encoding.ASCII.GetString(data, i + 2, data[i + 1])));
            }
        }

        public DateTime? Start { get; }

        public List<KeyValuePair<EventDataType, string>> Entries { get; }
    }

    public static class EventDataNames
    {
        public static string GetName(EventDataType type)
        {
            return type.ToString();
        }
    }

    public static class EventDataParser
    {
        /// <summary>
        /// The entries of an Event part, keyed by EventDataNames.GetName, in file order.
        /// </summary>
        public static List<KeyValuePair<string, string>> Parse(byte[] eventData)
        {
            var entries = new List<KeyValuePair<string, string>>();
            foreach (var entry in new EventData(eventData).Entries)
            {
                entries.Add(new KeyValuePair<string, string>(EventDataNames.GetName(entry.Key), entry.Value));
            }
            return entries;
        }
    }
}
