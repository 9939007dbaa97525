/*
 * Holds the editable state of one Moyo session link: serial number, optional start date and time,
 * and download and upload flags. It is created fresh for a session or filled from a stored
 * database row. It raises change notifications for derived display properties so bound views
 * refresh text, icons, enabled state and color. Either flag locks input. Validity checks tell
 * callers whether the date, time and serial number needed to save or download are present.
 */
using System;
using Zalrevel.Moyo.Files;
using Zalrevel.NeoBeat.Forms;
using Liveborn.Models.Db.LivebornMoyoLink;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.Moyo
{
    public class MoyoSectionViewModel : BindableObject
    {
        private DateTime? _startDate;
        private TimeSpan? _startTime;
        private string _moyoSerialNo;
        private bool _isUploaded;
        private bool _moyoDataDownloaded;
        /// <summary>
        /// Null for a line created with the session-only constructor; the database constructor
        /// copies the row's Id.
        /// </summary>
        public int? SqliteId { get; set; }
        public Guid LivebornSessionId { get; }
        /// <summary>
        /// A new Guid for each instance, set by the private constructor that both public
        /// constructors chain to, and never read from the database row.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Combines date and time, then lets FileNameParser turn the moment into its file-name
        /// form. It has the same preconditions as GetStartDateWithTime.
        /// </summary>
        public string GetStartDateTimeFormattedAsMoyoTimestamp()
        {
            return FileNameParser.GetFileNameFromDateTime(GetStartDateWithTime());
        }

        /// <summary>
        /// Takes year, month and day from StartDate and hours, minutes and seconds from StartTime,
        /// dropping fractions of a second. Both must be set or Value throws
        /// InvalidOperationException, so check RequiredFieldsForSaveFilledOut first.
        /// </summary>
        public DateTime GetStartDateWithTime()
        {
            return new DateTime(StartDate.Value.Year, StartDate.Value.Month, StartDate.Value.Day,
                StartTime.Value.Hours, StartTime.Value.Minutes, StartTime.Value.Seconds);
        }

        /// <summary>
        /// Format used in parsing and converting date timer parsing to string. yyyy-MM-dd.
        /// </summary>
        public static string DateFormat = "yyyy-MM-dd";

        public DateTime? StartDate
        {
            get => _startDate;
            // Notifies only StartDateFormatted, which the view binds; bindings to StartDate itself
            // are not refreshed.
            set
            {
                _startDate = value;
                OnPropertyChanged(nameof(StartDateFormatted));
            }
        }

        public string StartDateFormatted => StartDate?.ToString(DateFormat) ?? "yyyy-mm-dd";

        public TimeSpan? StartTime
        {
            get => _startTime;
            set
            {
                _startTime = value;
                OnPropertyChanged(nameof(StartTimeFormatted));
            }
        }
       

        /// <summary>
        /// Zero-padded hours and minutes only, with seconds ignored, so 9:05:30 shows as 09:05.
        /// </summary>
        public string StartTimeFormatted => StartTime.HasValue
            ? StartTime.Value.Hours.ToString("00") + ":" + StartTime.Value.Minutes.ToString("00")
            : @"hh:mm";

        public string MoyoSerialNo
        {
            get => _moyoSerialNo;
            set
            {
                _moyoSerialNo = value;
                OnPropertyChanged(nameof(MoyoSerialNo));
                OnPropertyChanged(nameof(HasMoyoSerialNumberValue));
            }
        }

        public int SessionType { get; set; }
        
        /// <summary>
        /// Changing the flag refreshes the transfer icon, the enabled state and the text color.
        /// </summary>
        public bool IsUploaded
        {
            get => _isUploaded;
            set
            {
                _isUploaded = value;

                OnPropertyChanged(nameof(MoyoTransferIconSymbol));
                OnPropertyChanged(nameof(MoyoTransferIconFontFamily));
                OnPropertyChanged(nameof(InputEnabled));
                OnPropertyChanged(nameof(EnabledColor));
            }
        }

       
        public string MoyoTransferIconSymbol
        {
            get => _isUploaded ? Icon.CloudUpload.Symbol.ToString() : Icon.Phone.Symbol.ToString();
        }

        public string MoyoTransferIconFontFamily
        {
            get => _isUploaded ? Icon.CloudUpload.FontName : Icon.Phone.FontName;
        }

        private MoyoSectionViewModel()
        {
            Id = Guid.NewGuid();
        }

        public MoyoSectionViewModel(Guid livebornSessionId) : this()
        {
            LivebornSessionId = livebornSessionId;
            SqliteId = null;
        }

        /// <summary>
        /// Copies a stored row. A stored timestamp is converted to a local date and split into
        /// StartDate, which keeps the whole value, and StartTime, which keeps hours, minutes and
        /// seconds. A null timestamp leaves both unset.
        /// </summary>
        public MoyoSectionViewModel(DbMoyoSessionLivebornSession dbMoyoSession) : this()
        {
            SqliteId = dbMoyoSession.Id;
            LivebornSessionId = Guid.Parse(dbMoyoSession.LivebornSessionId);
            MoyoSerialNo = dbMoyoSession.MoyoSerialNumber;
            MoyoDataDownloaded = dbMoyoSession.MoyoSessionDownloaded;
            if (dbMoyoSession.MoyoSessionTimeStamp != null)
            {
                var date = FileNameParser.GetLocalDateFromTimeStamp(dbMoyoSession.MoyoSessionTimeStamp);
                StartDate = date;
                StartTime = new TimeSpan(date.Hour, date.Minute, date.Second);
            }
            IsUploaded = dbMoyoSession.MoyoSessionUploaded;
        }

        public bool MoyoDataDownloaded
        {
            get => _moyoDataDownloaded;
            set
            {
                _moyoDataDownloaded = value;
                OnPropertyChanged(nameof(MoyoDataDownloaded));
                OnPropertyChanged(nameof(MoyoTransferIconSymbol));
                OnPropertyChanged(nameof(MoyoTransferIconFontFamily));
                OnPropertyChanged(nameof(InputEnabled));
                OnPropertyChanged(nameof(EnabledColor));
            }
        }

        /// <summary>
        /// False for null or empty text; any other string, even whitespace, counts.
        /// </summary>
        public bool HasMoyoSerialNumberValue => MoyoSerialNo?.Length > 0;

        public bool MoyoSessionDateValid => _startDate != null;

        /// <summary>
        /// Also requires the date, so it is false whenever the date is missing.
        /// </summary>
        public bool MoyoSessionTimeValid => MoyoSessionDateValid && _startTime != null;

        /// <summary>
        /// Input locks when the data is downloaded or uploaded, and EnabledColor turns light gray
        /// in the same case.
        /// </summary>
        public bool InputEnabled => !(_moyoDataDownloaded || _isUploaded);

        public Color EnabledColor => (_moyoDataDownloaded || _isUploaded ? StyleGuideBase.LightGray : Color.Black);

        public bool RequiredFieldsForDownloadFilledOut => HasMoyoSerialNumberValue && RequiredFieldsForSaveFilledOut;

        public bool RequiredFieldsForSaveFilledOut => MoyoSessionDateValid && MoyoSessionTimeValid;
    }
}
