/*
 * Turns an episode read from a NeoBeat device into a flat record that SQLite can store, keeping
 * the four raw data blocks as Base64 text alongside values pulled out of them. The constructor
 * parses the event block into name/value pairs once and passes that list to the Set helpers. Each
 * helper fills one property and falls back to a fixed value, logging under its own code, when the
 * entry is missing or unreadable. The firmware string they produce is then used to parse the
 * parameter block into heart-rate samples, from which the min, max and mean are taken. The
 * parameterless constructor leaves every property at its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat.Files.EventData;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Liveborn.Models.Db
{
    public class DbEpisode
    {
        /// <summary>
        /// Pattern used to print the start time in GetDisplayName, with a 24-hour clock and the
        /// invariant culture.
        /// </summary>
        private static string DateTimeDisplayFormat = "yyyy-MM-dd HH:mm:ss";

        public DbEpisode()
        {
        }

        /// <summary>
        /// Constructor given a device episode.
        /// </summary>
        /// <param name="episode"></param>
        public DbEpisode(Episode episode, Version version, string livebornSessionId)
        {
            // A fresh GUID on each call, so building twice from the same device episode gives two
            // rows rather than one.
            Id = Guid.NewGuid().ToString();
            // Phone-local time at construction, not the episode's own time, which comes from
            // TimeStamp.
            Created = DateTime.Now;
            TimeStamp = episode.FileInfo.TimeStamp;
            FileSize = episode.FileInfo.FileSize;

            ECGSampleFrequency = episode.FileInfo.ECGSampleFrequency;
            AccelerometerSampleFrequency = episode.FileInfo.AccelerometerSampleFrequency;

            // Base64 grows each block by a third, and GetUploadSize counts these characters; e.g.
            // 3000 bytes become 4000 characters.
            ECGDataContentBase64 = Convert.ToBase64String(episode.ECGData);
            AccelerometerDataContentBase64 = Convert.ToBase64String(episode.AccelerometerData);
            ParameterDataContentBase64 = Convert.ToBase64String(episode.ParameterData);
            EventDataContentBase64 = Convert.ToBase64String(episode.EventData);

            // Parsed once here and shared by the Set helpers below.
            List<KeyValuePair<string, string>> eventData = EventDataParser.Parse(episode.EventData);

            // Must stay before the parameter parse below, which builds a Version from Firmware;
            // the fallback in SetFirmwareVersion gives that parse a value when the event data has
            // no firmware entry.
            SetFirmwareVersion(version, eventData);
            SetPostResult(eventData);
            SetBatteryVoltage(eventData);
            SetLiveStreaming(eventData);
            SetInactivity(eventData);

            List<HeartRateParametrized> heartRatesParametrized = ParameterizedDataParser.Parse(episode.ParameterData, new Version(Firmware));

            // Each of these returns 0 when no sample has a heart rate above zero.
            HeartRateMin = GetHeartRateMin(heartRatesParametrized);
            HeartRateMax = GetHeartRateMax(heartRatesParametrized);
            HeartRateMean = GetHeartRateMean(heartRatesParametrized);

            EpisodeLength = episode.FileInfo.EpisodeLength;
            PatientTime = episode.FileInfo.PatientTime;
            NeoBeatSerialNo = episode.NeoBeatSerialNo;
            NeoBeatAlias = episode.NeoBeatAlias;
            TimeZone = DependencyService.Get<ITimeZoneProvider>().GetLocalIanaTimezoneName();
            // Offset in minutes of the phone's zone at construction, e.g. 120 for UTC+2;
            // GetDisplayName combines it with TimeStamp.
            UtcOffset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            // Records built from a device episode always get type 0.
            EpisodeType = 0;

            LivebornSessionId = livebornSessionId;
        }

        private void SetFirmwareVersion(Version version, List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                string fwDataName = EventDataNames.GetName(EventDataType.FWVERSION);
                Firmware = eventData.First(ed => ed.Key == fwDataName).Value;
            }
            catch (Exception e)
            {
                Firmware = version != null ? version.ToString() : "0.0.0.0";
                Log.Error($"Exception error: {e.Message}", e, "DBE01");
            }
        }

        /// <summary>
        /// Any value other than "0" counts as live streaming; an exception sets false.
        /// </summary>
        private void SetLiveStreaming(List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                string liveStreamingData = EventDataNames.GetName(EventDataType.LIVE_STREAM);
                string eventDataValue = eventData.Find(ed => ed.Key == liveStreamingData).Value;
                LiveStreaming = eventDataValue != "0";
            }
            catch (Exception e)
            {
                LiveStreaming = false;
                Log.Error($"Exception error: {e.Message}", e, "DBE02");
            }
        }

        /// <summary>
        /// The value is read as hexadecimal, e.g. "1F" gives 31; a missing entry or a non-hex value
        /// ends in the catch and gives -1.
        /// </summary>
        private void SetPostResult(List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                string postRestultDataName = EventDataNames.GetName(EventDataType.POST_RESULT);
                string eventDataValue = eventData.First(ed => ed.Key == postRestultDataName).Value;
                PostResult = Convert.ToInt32(eventDataValue, 16);
            }
            catch (Exception e)
            {
                PostResult = -1;
                Log.Error($"Exception error: {e.Message}", e, "DBE03");
            }
        }

        /// <summary>
        /// A missing entry (First throws) and a value that is not a decimal integer both give -1.
        /// </summary>
        private void SetBatteryVoltage(List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                int eventDataValue = -1;
                string batteryVoltageData = EventDataNames.GetName(EventDataType.BATTERY_VOLTAGE);
                if (int.TryParse(eventData.First(ed => ed.Key == batteryVoltageData).Value, out eventDataValue))
                {
                    BatteryVoltage = eventDataValue;
                }
                else
                {
                    BatteryVoltage = -1;
                }
            }
            catch (Exception e)
            {
                BatteryVoltage = -1;
                Log.Error($"Exception error: {e.Message}", e, "DBE04");
            }
        }

        /// <summary>
        /// Unlike the First-based helpers, this uses Find, which yields a default pair instead of
        /// throwing, so a missing entry and a non-numeric value both give 0; -1 comes only from an
        /// exception.
        /// </summary>
        private void SetInactivity(List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                string inactivityData = EventDataNames.GetName(EventDataType.INACTIVITY);
                int parsedInactivityValue = -1;
                string eventDataValue = eventData.Find(ed => ed.Key == inactivityData).Value;

                if (int.TryParse(eventDataValue, out parsedInactivityValue))
                {
                    Inactivity = parsedInactivityValue;
                }
                else
                {
                    Inactivity = 0;
                }
            }
            catch (Exception e)
            {
                Inactivity = -1;
                Log.Error($"Exception error: {e.Message}", e, "DBE05");
            }
        }

        /// <summary>
        /// Zero readings are dropped before taking the maximum, e.g. 0, 118, 131 gives 131; if none
        /// remain, Max on the empty set throws and the catch logs and returns 0.
        /// </summary>
        private int GetHeartRateMax(List<HeartRateParametrized> list)
        {
            try
            {
                if (list.Count > 0)
                {
                    ushort heartRateMax = list.FindAll(hr => hr.HeartRate > 0).Max(hr => hr.HeartRate);

                    if (heartRateMax > 0)
                    {
                        return heartRateMax;
                    }

                    return 0;
                }
                return 0;
            }
            catch (Exception e)
            {
                Log.Error($"Exception error: {e.Message}", e, "DBE06");
                return 0;
            }
        }

        /// <summary>
        /// Zeros are excluded so they can't become the minimum, e.g. 0, 118, 131 gives 118; an
        /// all-zero or empty list returns 0, directly or through the catch.
        /// </summary>
        private int GetHeartRateMin(List<HeartRateParametrized> list)
        {
            try
            {
                if (list.Count > 0)
                {
                    ushort heartRateMin = list.FindAll(hr => hr.HeartRate > 0).Min(hr => hr.HeartRate);

                    if (heartRateMin > 0)
                    {
                        return heartRateMin;
                    }

                    return 0;
                }
                return 0;
            }
            catch (Exception e)
            {
                Log.Error($"Exception error: {e.Message}", e, "DBE16");
                return 0;
            }
        }

        /// <summary>
        /// Mean of the nonzero readings, truncated by the int cast, e.g. 0, 120, 121 averages 120.5
        /// and gives 120; with no nonzero reading, Average throws and 0 is returned.
        /// </summary>
        private int GetHeartRateMean(List<HeartRateParametrized> list)
        {
            try
            {
                if (list.Count > 0)
                {
                    double heartRateMean = list.FindAll(hr => hr.HeartRate > 0).Average(hr => hr.HeartRate);

                    if (heartRateMean > 0)
                    {
                        return (int)heartRateMean;
                    }

                    return 0;
                }
                return 0;
            }
            catch (Exception e)
            {
                Log.Error($"Exception error: {e.Message}", e, "DBE17");
                return 0;
            }
        }

        /// <summary>
        /// Returns the total size used by the data.
        /// </summary>
        public long GetUploadSize()
        {
            // Counts Base64 characters, not raw bytes, and treats a null block as zero.
            return (AccelerometerDataContentBase64?.Length ?? 0) +
                   (ECGDataContentBase64?.Length ?? 0) +
                   (EventDataContentBase64?.Length ?? 0) +
                   (ParameterDataContentBase64?.Length ?? 0);
        }

        public string GetDisplayName()
        {
            // TimeStamp is narrowed to uint for the parser and combined with the UtcOffset saved
            // at construction.
            DateTime start = TimestampParser.GetDateWithOffsetFromTimeStamp((uint)TimeStamp, UtcOffset);
            string startDateTimeStr = start.ToString(DateTimeDisplayFormat, CultureInfo.InvariantCulture);

            // Integer division drops partial minutes, e.g. 150 gives 2.
            int durationMinutes = EpisodeLength / 60;
            return $"{startDateTimeStr} ({durationMinutes} m)";
        }

        /* Properties */

        [SQLite.PrimaryKey]
        public string Id { get; set; }

        /// <summary>
        /// Set to the local time of construction.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Raw device timestamp; GetDisplayName casts it to uint.
        /// </summary>
        public long TimeStamp { get; set; }

        public long FileSize { get; set; }

        public int ECGSampleFrequency { get; set; }

        public int AccelerometerSampleFrequency { get; set; }

        public string ECGDataContentBase64 { get; set; }

        public string AccelerometerDataContentBase64 { get; set; }

        public string ParameterDataContentBase64 { get; set; }

        public string EventDataContentBase64 { get; set; }

        /// <summary>
        /// Divided by 60 for the minutes shown in GetDisplayName.
        /// </summary>
        public int EpisodeLength { get; set; }

        public int PatientTime { get; set; }

        /// <summary>
        /// Not set by the device constructor, so new records start false.
        /// </summary>
        public bool IsUploaded { get; set; }

        public string NeoBeatSerialNo { get; set; }

        /// <summary>
        /// Filled by SetFirmwareVersion and also used to parse the parameter data.
        /// </summary>
        public string Firmware { get; set; }

        public string TimeZone { get; set; }

        public string NeoBeatAlias { get; set; }

        public int UtcOffset { get; set; }

        public int EpisodeType { get; set; }

        /// <summary>
        /// Not set by either constructor; stays null until assigned.
        /// </summary>
        public string EpisodeId { get; set; }

        /// <summary>
        /// -1 when the entry was missing or not hexadecimal.
        /// </summary>
        public int PostResult { get; set; }

        /// <summary>
        /// -1 when the entry was missing or not an integer.
        /// </summary>
        public int BatteryVoltage { get; set; }

        public bool LiveStreaming { get; set; }

        /// <summary>
        /// 0 when the entry was missing or not numeric, -1 after an exception.
        /// </summary>
        public int Inactivity { get; set; }

        /// <summary>
        /// These three hold 0 when no nonzero heart rate was found.
        /// </summary>
        public int HeartRateMin { get; set; }

        public int HeartRateMax { get; set; }

        public int HeartRateMean { get; set; }

        /// <summary>
        /// Not set by the device constructor, so new records start false.
        /// </summary>
        public bool NeoBeatEpisodeDownloaded { get; set; }

        /// <summary>
        /// The session id passed to the constructor, linking this episode to that session.
        /// </summary>
        public string LivebornSessionId { get; set; }
    }
}
