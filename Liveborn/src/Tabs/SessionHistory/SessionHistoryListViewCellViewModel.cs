/*
 * Turns one stored session into the display values for a history list row: the local start date
 * and time as text, a duration, text colours that depend on the upload state, and three status
 * icons. The constructor copies fields from the database record, then picks the observation and
 * NeoBeat icons once from those fields. The Moyo icon depends on Moyo link data that the record
 * lacks, so the list page sets the Moyo fields afterwards and calls UpdateMoyoStatusImageSource to
 * recompute it.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using Liveborn.Models.Db;
using Xamarin.Forms;
using Formatter = Liveborn.Models.Formatter;

namespace Liveborn.Tabs.SessionHistory
{
    public class SessionHistoryListViewCellViewModel
    {
        public bool IsUploaded { get; set; }

        public bool IsComplete { get; set; }

        /// <summary>
        /// All three colours depend only on IsUploaded. Changing it later does not change the
        /// icons, because those are picked in the constructor.
        /// </summary>
        public Color UploadedColor => IsUploaded ? StyleGuideBase.LightGrayText : StyleGuide.DeletedColor;

        public Color TextColor => IsUploaded ? StyleGuide.DarkGreyText : StyleGuide.DeletedColor;

        public Color TextColorLighterGray => IsUploaded ? StyleGuideBase.LightGrayText : StyleGuide.DeletedColor;

        public string DateAndTime { get; set; }

        public DateTime StartTime { get; set; }

        public string Date { get; set; }

        public string Time { get; set; }

        public string NeoBeatId { get; set; }

        public string Id { get; set; }

        public string CaseId { get; set; }

        public bool IsNotComplete => !IsComplete;

        /// <summary>
        /// True when a NeoBeat serial number is recorded but its episode has not been downloaded. A
        /// session with no serial number never counts as missing.
        /// </summary>
        public bool MissingNeoBeatEpisode =>
            !string.IsNullOrEmpty(NeoBeatSerialNo) && !NeoBeatEpisodeDownloaded;

        public bool ClinicalSession { get; set; }

        public string NeoBeatEpisodeId { get; set; }

        public bool NeoBeatEpisodeDownloaded { get; set; }

        public bool NeoBeatEpisodeUploaded { get; set; }

        public string NeoBeatSerialNo { get; set; }

        public bool AllMoyoEpisodesUploaded { get; set; }

        public bool AllMoyoEpisodesDownloaded { get; set; }

        public bool MissingMoyoEpisodes { get; set; }

        public ImageSource ObservationStatusImageSource { get; set; }

        /// <summary>
        /// Uploaded gives the grey cloud whether or not the session is complete. Otherwise a
        /// complete session gives grey and an incomplete one gives red.
        /// </summary>
        private ImageSource GetObservationStatusImage()
        {
            if (IsUploaded)
            {
                return SessionHistoryListViewImages.ObservationGreyCloud;
            }

            return IsComplete 
                ? SessionHistoryListViewImages.ObservationGrey
                : SessionHistoryListViewImages.ObservationRed;
        }

        public ImageSource NeoBeatEpisodeStatusImageSource { get; set; }

        /// <summary>
        /// Returns null, meaning no icon, when NeoBeat raw data transfer is off in settings or the
        /// session has no serial number. Otherwise the checks run uploaded, then downloaded, then
        /// neither, giving the grey cloud, grey and red icons.
        /// </summary>
        private ImageSource GetNeoBeatStatusImageSource()
        {
            if (!App.Settings.TransferRawDataNeoBeat) return null;
            if (string.IsNullOrEmpty(NeoBeatSerialNo)) return null;

            if (NeoBeatEpisodeUploaded)
            {
                return SessionHistoryListViewImages.NeoBeatGreyCloud;
            }

            var neoBeatImage = NeoBeatEpisodeDownloaded
                ? SessionHistoryListViewImages.NeoBeatGrey
                : SessionHistoryListViewImages.NeoBeatRed;

            return neoBeatImage;
        }

        public ImageSource MoyoEpisodeStatusImageSource { get; set; }

        /// <summary>
        /// Follows the same scheme as the NeoBeat icon, gated by the Moyo transfer setting and
        /// MoyoWasUsed. MoyoWasUsed is not set in the constructor, so the call made there always
        /// yields null until the page fills in the Moyo fields.
        /// </summary>
        private ImageSource GetMoyoEpisodeStatusImageSource()
        {
            if (!App.Settings.TransferRawDataMoyo) return null;
            if (!MoyoWasUsed) return null;

            if (AllMoyoEpisodesUploaded)
            {
                return SessionHistoryListViewImages.MoyoGreyCloud;
            }

            var moyoImage = AllMoyoEpisodesDownloaded
                ? SessionHistoryListViewImages.MoyoGrey
                : SessionHistoryListViewImages.MoyoRed;

            return moyoImage;
        }

        public bool MoyoWasUsed { get; set; }
        public bool MoyoOnly { get; set; }
        public string Duration { get; set; }

        public TimeSpan? DurationTimeSpan { get; set; }


        public SessionHistoryListViewCellViewModel(DbSession dbSession)
        {
            IsUploaded = dbSession.IsUploaded;

            // convert to local
            var start = dbSession.Start.ToLocalTime();

            this.StartTime = start;
            this.DateAndTime = Formatter.FormatDateTime(start);
            // Date and Time are built from the local start in 24-hour form, so a start at 14:05:09
            // local time gives Time "14:05:09".
            this.Date = start.ToString("yyyy-MM-dd");
            this.Time = start.ToString("HH:mm:ss");
            // Falls back to the serial number when the record has no NeoBeat id.
            this.NeoBeatId = dbSession.NeoBeatId ?? dbSession.NeoBeatSerialNo;
            this.Id = dbSession.Id;
            this.ClinicalSession = dbSession.SessionType == 1;
            this.IsComplete = dbSession.IsComplete;

            this.MoyoOnly = dbSession.MoyoOnly;
            this.CaseId = dbSession.NewbornId;
            // Moyo-only sessions keep DurationTimeSpan and Duration null. For other sessions the
            // span is Stop minus Start, so a session from 10:00:00 to 10:45:30 gives 45 minutes 30
            // seconds.
            if (!dbSession.MoyoOnly)
            {
                this.DurationTimeSpan = dbSession.Stop.Subtract(dbSession.Start);
                this.Duration = Formatter.FormatTimeSpan(this.DurationTimeSpan.Value);
            }

            this.NeoBeatSerialNo = dbSession.NeoBeatSerialNo;
            this.NeoBeatEpisodeId = dbSession.NeoBeatEpisodeId;

            this.NeoBeatEpisodeDownloaded = dbSession.NeoBeapEpisodeDownloaded;
            this.NeoBeatEpisodeUploaded = dbSession.NeoBeapEpisodeUploaded;

            // These icons read the fields assigned above, so those assignments must come first.
            this.ObservationStatusImageSource = this.GetObservationStatusImage();
            this.NeoBeatEpisodeStatusImageSource = this.GetNeoBeatStatusImageSource();

            this.UpdateMoyoStatusImageSource();
        }

        public void UpdateMoyoStatusImageSource()
        {
            this.MoyoEpisodeStatusImageSource = this.GetMoyoEpisodeStatusImageSource();
        }
    }
}
