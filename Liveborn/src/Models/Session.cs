/*
 * Records one monitoring session: activities timed in milliseconds from StartUTC, and heart-rate
 * readings from a NeoBeat monitor. The readings' second-based timestamps are kept increasing
 * across monitor restarts. AddHeartRate ties the first reading to the wall clock and drops
 * duplicate timestamps. When a timestamp falls back by more than five seconds, it adds a
 * correction to a running offset that is applied to every later reading.
 * GetNeoBeatSessionStartTimeUTC and NeobeatOffset use that first-arrival anchor and the stored
 * timestamps to place the monitor's clock against the session's, and SessionRepository saves,
 * loads and deletes sessions through the shared session database.
 */
using Zalrevel.BLE;
using Zalrevel.Moyo;
using Zalrevel.NeoBeat;
using Liveborn.Debrief;
using Liveborn.Models.Db;
using Liveborn.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Activity = Liveborn.Debrief.Activity;

namespace Liveborn.Models
{
    public class Session
    {
        /// <summary>
        /// Last stored timestamp, after offsets; it is compared against the next reading to spot
        /// duplicates and restarts.
        /// </summary>
        private ushort _previousNeoBeatTimeStamp;
        /// <summary>
        /// Raw timestamp of the first reading, taken before any offset; with the next field it
        /// estimates where the monitor's clock should be now.
        /// </summary>
        private ushort _firstNeoBeatTimeStamp;
        private DateTime? _dateTimeOfFirstNeoBeatTimeStamp;
        /// <summary>
        /// Running sum of restart steps, added to every incoming timestamp; as a ushort it wraps
        /// past 65535.
        /// </summary>
        private ushort _neobeatEpisodeOffset;
        /// <summary>
        /// Taken by AddHeartRate and ResetHeartRates so a reset cannot interleave with an add.
        /// </summary>
        private readonly object _sessionUpdateLock = new object();

        public Session()
        {
            Activities = new List<Activity>();
            HeartRates = new List<HeartRateParametrized>();
            Outcome = SessionOutcome.None;
            Providers = -1;
            TimeZone = DependencyService.Get<ITimeZoneProvider>().GetLocalIanaTimezoneName();
            // Offset of local time from UTC in minutes at construction, e.g. 120 for a device two
            // hours ahead of UTC.
            UtcOffset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            // Snapshot of the app settings as JSON with dates written in UTC, so later changes to
            // the settings do not alter this session's copy.
            Config = JsonConvert.SerializeObject(App.Settings,
                            new JsonSerializerSettings
                            {
                                DateTimeZoneHandling = DateTimeZoneHandling.Utc
                            });
            SessionType = 1;
            SimpleMode = App.Settings.SimplifiedRegistrationPage;
        }

        public Guid Id { get; set; }
        public DateTime StartUTC { get; set; }
        public DateTime StopUTC { get; set; }
        public List<Activity> Activities { get; set; }
        public List<HeartRateParametrized> HeartRates { get; set; }
        /// <summary>
        /// Computed on each read, so it gives the session length only once EndSession has set
        /// StopUTC.
        /// </summary>
        public TimeSpan Duration => StopUTC.Subtract(StartUTC);        
        public int SessionType { get; set; }
        public string NewbornId { get; set; }
        public int Outcome { get; set; }
        public int Providers { get; set; }
        public string Comments { get; set; }
        public string NeoBeatId { get; set; }
        public bool IsUploaded { get; set; }
        public string NeoBeatSerialNo { get; set; }
        public int FirstNeoBeatHeartRateTimeStamp { get; set; }
        public string ObserverId { get; set; }
        public string SoftwareVersion { get; set; }
        public string TimeZone { get; set; }
        public bool IsFavourite { get; set; }
        public string Config { get; set; }
        public int UtcOffset { get; internal set; }
        public Version NeoBeatFirmwareVersion { get; set; }
        public string StudyId { get; set; }
        public string MoyoSerialNo { get; set; }
        public string MoyoStartTime { get; set; }
        public string NeoBeatEpisodeId { get; internal set; }
        public bool NeoBeapEpisodeDownloaded { get; set; }
        public bool NeoBeapEpisodeUploaded { get; set; }
        public long NeoBeatUnixTime { get; set; }
        public bool SimpleMode { get; set; }

        /// <summary>
        /// Point event: start is milliseconds after StartUTC and stop is 0.
        /// </summary>
        internal void AddActivity(ActivityType activityType, DateTime registered)
        {
            Activities.Add(new Activity(activityType, GetRelativeTime(registered), 0, null, false));
        }

        internal void AddActivity(ActivityType activityType, DateTime start, DateTime stop, bool deleted)
        {
            Activities.Add(new Activity(activityType, GetRelativeTime(start), GetRelativeTime(stop), null, deleted));
        }

        internal void MarkActivityAsDeleted(ActivityType activityType, DateTime registered)
        {
            var registeredRelativeTime = GetRelativeTime(registered);
            // Matching is by type and exact millisecond start, so the registered time must convert
            // to the same value given to AddActivity; only the first match is marked.
            var activity = Activities.FirstOrDefault(a => a.Type == activityType && a.Start == registeredRelativeTime);

            if (activity == null)
            {
                // With no match nothing changes, and the miss is logged with code CA01.
                Log.Error("Invalid cancelled action", new Exception($"Invalid cancel action: {activityType}, {registered.ToString(CultureInfo.InvariantCulture)}"), "CA01");
                return;
            }

            activity.Deleted = true;
        }

        /// <summary>
        /// Estimates when the monitor's timestamp zero fell in UTC. For example, if the first
        /// reading arrived 5000 ms after StartUTC with timestamp 3, the result is StartUTC plus 2
        /// s. With no readings, 10 s is subtracted from the arrival time instead.
        /// </summary>
        internal DateTime GetNeoBeatSessionStartTimeUTC()
        {
            DateTime sessionStart = StartUTC.AddMilliseconds(FirstNeoBeatHeartRateTimeStamp);

            if (!HeartRates.Any())
            {
                return sessionStart.AddSeconds(-10);
            }

            // Uses the first stored reading, after any offset, rather than the smallest timestamp
            // as NeobeatOffset does.
            int firstSeenTimeStamp = HeartRates.First().TimeStamp;
            return sessionStart.AddSeconds(-1 * firstSeenTimeStamp);
        }

        /// <summary>
        /// Truncates toward zero to whole milliseconds; times before StartUTC give negative values.
        /// </summary>
        private int GetRelativeTime(DateTime dateTime)
        {
            return (int)dateTime.Subtract(StartUTC).TotalMilliseconds;
        }

        public void EndSession()
        {
            StopUTC = DateTime.UtcNow;
        }

        /// <summary>
        /// Under the lock, each reading gets the running offset and is dropped if it equals the
        /// previous stored timestamp. It may then trigger a restart correction before it is
        /// appended.
        /// </summary>
        internal void AddHeartRate(HeartRateParametrized heartRateParametrized)
        {            
            lock (_sessionUpdateLock)
            {
                // The first reading fixes the session-relative arrival time, its raw timestamp and
                // its wall-clock arrival; these stay until ResetHeartRates.
                if (!HeartRates.Any())
                {
                    FirstNeoBeatHeartRateTimeStamp = GetRelativeTime(DateTime.UtcNow);
                    _firstNeoBeatTimeStamp = heartRateParametrized.TimeStamp;
                    _dateTimeOfFirstNeoBeatTimeStamp = DateTime.UtcNow;
                }

                heartRateParametrized.AddTimeStampOffset(_neobeatEpisodeOffset);

                // Repeated readings with the same corrected timestamp are dropped.
                if (HeartRates.Any() && _previousNeoBeatTimeStamp == heartRateParametrized.TimeStamp)
                {
                    return;
                }

                // The ushort is promoted to int, so while the previous timestamp is below 5 the
                // bound is negative and no restart is detected. A fall of 5 seconds or less is
                // stored unchanged.
                if (heartRateParametrized.TimeStamp < _previousNeoBeatTimeStamp - 5)
                {
                    ushort restartOffset = 0;
                    if (_dateTimeOfFirstNeoBeatTimeStamp != null)
                    {                        
                        // The restart's step is the elapsed wall-clock seconds since the first
                        // reading added to the first monitor timestamp, minus the incoming (already
                        // shifted) timestamp; it adds to the offsets of earlier restarts. For
                        // example, first 100, 30 s elapsed, incoming 2 gives a step of 128. The
                        // cast to ushort wraps if the result is negative or above 65535.
                        var secondsFromOriginalEpisodeStart = (int)DateTime.UtcNow.Subtract((DateTime)_dateTimeOfFirstNeoBeatTimeStamp).TotalSeconds;
                        var neoBeatCurrentTimestamp = _firstNeoBeatTimeStamp + secondsFromOriginalEpisodeStart;
                        restartOffset = (ushort)(neoBeatCurrentTimestamp - heartRateParametrized.TimeStamp);
                        _neobeatEpisodeOffset += restartOffset;
                    }

                    var existingCount = HeartRates.Count;                    

                    // Reset episode
                    Log.Info("episode_reset", new Dictionary<string, string>
                    {
                        ["Previous"] = _previousNeoBeatTimeStamp.ToString(),
                        ["New"] = heartRateParametrized.TimeStamp.ToString(),
                        ["ExistingCount"] = existingCount.ToString(),
                        ["SessionId"] = Id.ToString()
                    }, "AddHeartRate");

                    // The earlier offset was already added above, so only this restart's step is
                    // added on top of it.
                    heartRateParametrized.AddTimeStampOffset(restartOffset);
                }

                HeartRates.Add(heartRateParametrized);
                // Stored after all offsets, so the next duplicate and restart checks compare
                // corrected values.
                _previousNeoBeatTimeStamp = heartRateParametrized.TimeStamp;
            }
        }

        /// <summary>
        /// Milliseconds between the first reading's arrival and the monitor's timestamp zero, e.g.
        /// arrival at 5000 ms and smallest timestamp 3 give 2000; 0 when there are no readings.
        /// </summary>
        public int NeobeatOffset
        {
            get
            {
                var firstHeartRate = HeartRates.OrderBy(hr => hr.TimeStamp).FirstOrDefault();

                if (firstHeartRate == null)
                {
                    return 0;
                }

                return FirstNeoBeatHeartRateTimeStamp - firstHeartRate.TimeStamp * 1000;
            }
        }

        public bool DebriefPerformed { get; set; }
        public Debrief.Debrief.DebriefHint DebriefHint { get; set; }
        public bool MoyoOnly { get; set; }

        /// <summary>
        /// Clears readings and restart state so the next reading is treated as the first;
        /// FirstNeoBeatHeartRateTimeStamp is left as is but is overwritten by that reading.
        /// </summary>
        internal void ResetHeartRates()
        {
            lock (_sessionUpdateLock)
            {
                HeartRates.Clear();
                _previousNeoBeatTimeStamp = 0;
                _firstNeoBeatTimeStamp = 0;
                _neobeatEpisodeOffset = 0;
                _dateTimeOfFirstNeoBeatTimeStamp = default(DateTime?);
            }            
        }
    }

    /// <summary>
    /// Async wrapper over the database from SessionDatabaseProvider; it stores DbSession records
    /// and hands back Session objects.
    /// </summary>
    public class SessionRepository
    {
        private readonly SessionDatabase _sessionDatabase;

        public SessionRepository()
        {
            _sessionDatabase = SessionDatabaseProvider.Database;
        }

        public async Task SaveDbSessionToDevice(DbSession session)
        {
            await _sessionDatabase.InsertSession(session);
        }

        public async Task<Session> GetSessionAsync(string sessionId)
        {
            // The stored record is converted with ToSession before it is returned.
            return (await _sessionDatabase.GetSessionAsync(sessionId)).ToSession();
        }

        internal Task<int> Delete(Guid id)
        {
            return _sessionDatabase.DeleteSession(id);
        }
    }
}
