/*
 * Stores a Session as a flat SQLite row and rebuilds one from it. The constructor copies each
 * field across, turning the activity and heart-rate lists into newline-joined CSV text, the
 * firmware Version into a string and the debrief hint into an int. ToSession reverses each of
 * these conversions. IsComplete is not stored and decides from the row's fields alone whether the
 * required data is filled. GetUploadSize and GetDisplayName read the same stored fields to give a
 * size and a label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Liveborn.Debrief;
using SQLite;

namespace Liveborn.Models.Db
{
    public class DbSession
    {
        private static string DateTimeDisplayFormat = "yyyy-MM-dd HH:mm:ss";

        public DbSession()
        {
        }

        /// <summary>
        /// Constructor given a Liveborn session.
        /// </summary>
        /// <param name="session"></param>
        public DbSession(Session session)
        {
            // Stored as the Guid's text form; ToSession parses it back with new Guid, which throws
            // on any other text.
            Id = session.Id.ToString();
            // Start and Stop hold the session's UTC times.
            Start = session.StartUTC;
            Stop = session.StopUTC;
            NewbornId = session.NewbornId;
            SessionType = session.SessionType;
            Outcome = session.Outcome;
            Providers = session.Providers;
            Comments = session.Comments;
            NeoBeatId = session.NeoBeatId;
            IsUploaded = session.IsUploaded;
            NeoBeatSerialNo = session.NeoBeatSerialNo;
            FirstNeoBeatHeartRateTimeStamp = session.FirstNeoBeatHeartRateTimeStamp;
            ObserverId = session.ObserverId;
            SoftwareVersion = session.SoftwareVersion;
            TimeZone = session.TimeZone;
            IsFavourite = session.IsFavourite;
            Config = session.Config;

            // Both lists must be non-null, since the serializers iterate them directly.
            Activities = Serialize(session.Activities);
            HeartRates = Serialize(session.HeartRates);

            UtcOffset = session.UtcOffset;
            // A session without a firmware version stores null, which ToSession maps back to null.
            NeoBeatFirmwareVersion = session.NeoBeatFirmwareVersion?.ToString();
            StudyId = session.StudyId;
            NeoBeatEpisodeId = session.NeoBeatEpisodeId;
            NeoBeapEpisodeDownloaded = session.NeoBeapEpisodeDownloaded;
            NeoBeapEpisodeUploaded = session.NeoBeapEpisodeUploaded;
            NeoBeatUnixTime = session.NeoBeatUnixTime;

            SimpleMode = session.SimpleMode;
            DebriefPerformed = session.DebriefPerformed;
            // The enum is stored by its numeric value and cast back in ToSession, so renumbering
            // the enum would change what existing rows mean.
            DebriefHint = (int)session.DebriefHint;
            MoyoOnly = session.MoyoOnly;
        }

        /// <summary>
        /// Serializes the list of activities.
        /// </summary>
        private string Serialize(List<Activity> activities)
        {
            // A newline goes only between items, so an empty list gives an empty string and two
            // items give "a\nb" with no trailing newline; an item's CSV must not contain a
            // newline, or it would read back as two items.
            StringBuilder sb = new StringBuilder();
            foreach (Activity activity in activities)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(activity.ToCsv());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Serializes the list of HR.
        /// </summary>
        private string Serialize(List<HeartRateParametrized> heartRates)
        {
            // Same layout as the activity list, using each sample's semicolon-separated CSV form.
            StringBuilder sb = new StringBuilder();
            foreach (HeartRateParametrized hr in heartRates)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(hr.ToCsvSemiColon());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts the current DB record to a classic Session.
        /// </summary>
        public Session ToSession()
        {
            // Each stored field maps back to the Session property it came from; the lists and the
            // firmware version are parsed again, so the result holds newly built objects.
            return new Session()
            {
                Id = new Guid(Id),
                StartUTC = Start,
                StopUTC = Stop,
                UtcOffset = UtcOffset,
                NewbornId = NewbornId,
                SessionType = SessionType,
                Outcome = Outcome,
                Providers = Providers,
                Comments = Comments,
                NeoBeatId = NeoBeatId,
                IsUploaded = IsUploaded,
                NeoBeatSerialNo = NeoBeatSerialNo,
                FirstNeoBeatHeartRateTimeStamp = FirstNeoBeatHeartRateTimeStamp,
                ObserverId = ObserverId,
                SoftwareVersion = SoftwareVersion,
                TimeZone = TimeZone,
                IsFavourite = IsFavourite,
                Config = Config,
                Activities = DeserializeActivities(Activities),
                HeartRates = DeserializeHeartRates(HeartRates),
                StudyId = StudyId,
                NeoBeatEpisodeId = NeoBeatEpisodeId,
                NeoBeapEpisodeDownloaded = NeoBeapEpisodeDownloaded,
                NeoBeapEpisodeUploaded = NeoBeapEpisodeUploaded,
                NeoBeatUnixTime = NeoBeatUnixTime,
                NeoBeatFirmwareVersion = (NeoBeatFirmwareVersion == null) ? null : new Version(NeoBeatFirmwareVersion),
                SimpleMode = SimpleMode,
                DebriefPerformed = DebriefPerformed,
                DebriefHint = (Liveborn.Debrief.Debrief.DebriefHint)DebriefHint,
                MoyoOnly = MoyoOnly
            };
        }

        /// <summary>
        /// Deserializes the list of activities.
        /// </summary>
        private List<Activity> DeserializeActivities(string activitiesCsv)
        {
            // Blank lines are skipped, so the empty string written for an empty list reads back as
            // an empty list; Split needs a non-null string.
            return activitiesCsv.Split('\n')
                .Where(csv => !string.IsNullOrWhiteSpace(csv))
                .Select(csv => new Activity(csv)).ToList();
        }

        /// <summary>
        /// Deserializes the list of HR.
        /// </summary>
        private List<HeartRateParametrized> DeserializeHeartRates(string heartRatesCsv)
        {
            // Mirrors DeserializeActivities, handing each line to the HeartRateParametrized CSV
            // constructor.
            return heartRatesCsv.Split('\n')
                .Where(csv => !string.IsNullOrWhiteSpace(csv))
                .Select(csv => new HeartRateParametrized(csv)).ToList();
        }

        /// <summary>
        /// Returns true of all required properties are populated.
        /// </summary>
        [Ignore]
        public bool IsComplete
        {
            // Ignore keeps this out of the table. An uploaded row counts as complete whatever its
            // fields. Otherwise NewbornId is needed, and sessions that are not Moyo-only also need
            // Outcome and Providers of zero or more and a non-blank ObserverId; e.g. NewbornId
            // set, Outcome 0 and Providers -1 gives false.
            get
            {
                // isComplete logic replicated from the 'Session' class.

                if (IsUploaded) return true;

                // Each later check applies only while this is still true, so the first missing
                // field settles the result.
                bool isComplete = !string.IsNullOrEmpty(NewbornId);

                // For Moyo-only sessions we only need to capture the patient ID (line above)
                if (MoyoOnly) return isComplete;

                if (isComplete && Outcome < 0)
                {
                    isComplete = false;
                }

                if (isComplete && Providers < 0)
                {
                    isComplete = false;
                }

                if (isComplete && string.IsNullOrWhiteSpace(ObserverId))
                {
                    isComplete = false;
                }

                return isComplete;
            }
        }

        /// <summary>
        /// Returns the total size used by the data.
        /// </summary>
        public long GetUploadSize()
        {
            // Counts characters of the two serialized lists, with zero for either one that is
            // null.
            return (Activities?.Length ?? 0) + (HeartRates?.Length ?? 0);
        }

        public string GetDisplayName()
        {
            // Start is printed as stored, without applying UtcOffset.
            string startDateTimeStr = Start.ToString(DateTimeDisplayFormat, CultureInfo.InvariantCulture);

            // The cast truncates TotalMinutes, e.g. 89 seconds shows as 1 m.
            int durationMinutes = (int)Stop.Subtract(Start).TotalMinutes;
            return $"{startDateTimeStr} ({durationMinutes} m)";
        }

        /* Properties */

        [PrimaryKey]
        public string Id { get; set; }

        /// <summary>
        /// Indexed so queries that filter or sort on start time can use an index.
        /// </summary>
        [Indexed]
        public DateTime Start { get; set; }

        public DateTime Stop { get; set; }

        /// <summary>
        /// Newline-joined activity CSV from Serialize; an empty string when there are no
        /// activities.
        /// </summary>
        public string Activities { get; set; }

        /// <summary>
        /// Newline-joined heart-rate lines in their semicolon CSV form.
        /// </summary>
        public string HeartRates { get; set; }

        public string NewbornId { get; set; }

        public int SessionType { get; set; }

        /// <summary>
        /// Must be 0 or more for IsComplete unless the session is Moyo-only or uploaded.
        /// </summary>
        public int Outcome { get; set; }

        /// <summary>
        /// Must be 0 or more for IsComplete in the same cases as Outcome.
        /// </summary>
        public int Providers { get; set; }

        public string Comments { get; set; }

        public string NeoBeatId { get; set; }

        public bool IsUploaded { get; set; }

        public string NeoBeatSerialNo { get; set; }

        public int FirstNeoBeatHeartRateTimeStamp { get; set; }

        /// <summary>
        /// Must be non-blank for IsComplete in the same cases as Outcome.
        /// </summary>
        public string ObserverId { get; set; }

        public string SoftwareVersion { get; set; }

        public string TimeZone { get; set; }

        public bool IsFavourite { get; set; }

        public string Config { get; set; }

        public int UtcOffset { get; set; }

        /// <summary>
        /// Version text, or null when the session had none.
        /// </summary>
        public string NeoBeatFirmwareVersion { get; set; }

        public string StudyId { get; set; }

        public string NeoBeatEpisodeId { get; set; }

        public bool NeoBeapEpisodeDownloaded { get; set; }

        public bool NeoBeapEpisodeUploaded { get; set; }

        public long NeoBeatUnixTime { get; set; }

        public bool SimpleMode { get; set; }

        public bool DebriefPerformed { get; set; }

        /// <summary>
        /// Numeric value of the debrief hint enum.
        /// </summary>
        public int DebriefHint { get; set; }

        /// <summary>
        /// When true, IsComplete needs only NewbornId.
        /// </summary>
        public bool MoyoOnly { get; set; }
    }
}
