using SQLite;

namespace Liveborn.Models.Db.LivebornMoyoLink
{
    /// <summary>
    /// Links a session to one Moyo episode: entered by the user (serial number and start) and,
    /// once copied, to the stored DbMoyoEpisode.
    /// </summary>
    public class DbMoyoSessionLivebornSession
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public string LivebornSessionId { get; set; }

        /// <summary>
        /// DbMoyoEpisode.Id, null until the episode is copied.
        /// </summary>
        public string MoyoSessionId { get; set; }

        public string MoyoSerialNumber { get; set; }

        /// <summary>
        /// Local start as a Moyo time stamp (FileNameParser).
        /// </summary>
        public string MoyoSessionTimeStamp { get; set; }

        public bool MoyoSessionDownloaded { get; set; }

        public bool MoyoSessionUploaded { get; set; }
    }
}
