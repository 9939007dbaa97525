// Stands in for Zalrevel.Moyo.Files' episode file reader (the maker's library, not served).
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zalrevel.Moyo.Files
{
    /// <summary>
    /// One episode file from a Moyo's storage, named "&lt;start time stamp&gt;.moy". This stand-in's
    /// format is UTF-8 text: the first line is "MOYO EPISODE 1", then "key=value" lines
    /// (blank lines and lines starting with # are skipped):
    /// serial=MY123456 (required), start=20261214_101530 (required, device local time, the
    /// FileNameParser time stamp), interval=1 (seconds per sample, default 1) and
    /// fhr=140 141 0 139 (fetal heart rate samples in bpm, 0 to 300, 0 = no signal; spaces or commas).
    /// </summary>
    public class MoyoEpisode
    {
        public const string FileExtension = ".moy";
        private const string Header = "MOYO EPISODE 1";

        public string SerialNumber { get; private set; }

        /// <summary>
        /// Start as the Moyo's clock recorded it, in local time.
        /// </summary>
        public DateTime Start { get; private set; }

        public TimeSpan Duration { get; private set; }

        /// <summary>
        /// The file exactly as read from the device.
        /// </summary>
        public byte[] Content { get; private set; }

        /// <summary>
        /// Throws FormatException when the content is not a valid episode file.
        /// </summary>
        public static MoyoEpisode Parse(byte[] content)
        {
            var lines = Encoding.UTF8.GetString(content).Split('\n').Select(l => l.Trim()).ToList();
            if (lines[0].TrimStart('\uFEFF') != Header)
            {
                throw new FormatException($"Not a Moyo episode file (first line must be \"{Header}\")");
            }

            var episode = new MoyoEpisode { Content = content };
            int interval = 1;
            int samples = 0;
            for (int i = 1; i < lines.Count; i++)
            {
                if (lines[i].Length == 0 || lines[i].StartsWith("#"))
                {
                    continue;
                }
                int split = lines[i].IndexOf('=');
                if (split < 1)
                {
                    throw new FormatException($"Line {i + 1}: expected key=value");
                }
                string key = lines[i].Substring(0, split).Trim();
                string value = lines[i].Substring(split + 1).Trim();
                switch (key)
                {
                    case "serial":
                        if (!MoyoSerialNumberValidator.IsValid(value))
                            throw new FormatException($"Line {i + 1}: invalid serial number \"{value}\"");
                        episode.SerialNumber = value;
                        break;
                    case "start":
                        episode.Start = FileNameParser.GetLocalDateFromTimeStamp(value);
                        break;
                    case "interval":
                        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out interval) || interval < 1)
                            throw new FormatException($"Line {i + 1}: interval must be a whole number of seconds above 0");
                        break;
                    case "fhr":
                        var rates = value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (rates.Any(r => !int.TryParse(r, NumberStyles.None, CultureInfo.InvariantCulture, out int bpm) || bpm > 300))
                            throw new FormatException($"Line {i + 1}: heart rates must be whole numbers from 0 to 300");
                        samples += rates.Length;
                        break;
                    default:
                        throw new FormatException($"Line {i + 1}: unknown key \"{key}\"");
                }
            }

            if (episode.SerialNumber == null || episode.Start == default(DateTime))
            {
                throw new FormatException("A Moyo episode file needs both serial and start");
            }
            episode.Duration = TimeSpan.FromSeconds((double)samples * interval);
            return episode;
        }
    }
}
