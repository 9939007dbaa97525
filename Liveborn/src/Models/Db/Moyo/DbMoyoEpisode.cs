/*
 * One copied Moyo episode as a SQLite row, with its start kept both as UTC and as Unix seconds and
 * its raw content as Base64 text.
 */
using System;
using SQLite;
using Zalrevel.Moyo.Files;

namespace Liveborn.Models.Db.Moyo
{
    /// <summary>
    /// Local record of one episode copied from a Moyo, uploaded as it stands; the episode file is
    /// kept as Base64 text.
    /// </summary>
    public class DbMoyoEpisode
    {
        /// <summary>
        /// Needed so SQLite can create the objects for rows it reads.
        /// </summary>
        public DbMoyoEpisode()
        {
        }

        public DbMoyoEpisode(MoyoEpisode moyoData, Guid livebornSessionId, byte sessionType, ITimeZoneProvider timeZoneProvider)
        {
            // A new Id on each call, so copying one episode twice yields two rows.
            Id = Guid.NewGuid().ToString();
            LivebornSessionId = livebornSessionId.ToString();
            SessionType = sessionType;
            MoyoSerialNumber = moyoData.SerialNumber;
            EpisodeStartUTC = moyoData.Start.ToUniversalTime();
            // The start is already UTC here, so the offset is zero and the seconds count from the
            // Unix epoch.
            EpisodeStartUnixTime = new DateTimeOffset(EpisodeStartUTC).ToUnixTimeSeconds();
            // Truncates: 90.7 seconds becomes 90.
            EpisodeLength = (int)moyoData.Duration.TotalSeconds;
            // The device's zone at the time of copying, not necessarily the one the episode was
            // recorded in.
            TimeZone = timeZoneProvider.GetLocalIanaTimezoneName();
            UtilityDataContentBase64 = Convert.ToBase64String(moyoData.Content);
        }

        [PrimaryKey]
        public string Id { get; set; }

        public string LivebornSessionId { get; set; }

        public byte SessionType { get; set; }

        public string MoyoSerialNumber { get; set; }

        public DateTime EpisodeStartUTC { get; set; }

        public long EpisodeStartUnixTime { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public int EpisodeLength { get; set; }

        public string TimeZone { get; set; }

        public string UtilityDataContentBase64 { get; set; }

        public bool IsUploaded { get; set; }
    }
}
