/*
 * Formats durations and percentages as display strings.
 */
using System;

namespace Zalrevel.NeoBeat.Forms.Util
{
    public class Formatter
    {
        private const double ONE_HOUR_IN_SECONDS = 3600;

        public static string FormatSecondsToMinutesAndSeconds(double seconds)
        {
            // Rounds to whole seconds first, so 59.6 becomes "01:00". At 3600 seconds or more the
            // hours are shown, giving "01:00:00".
            var timeSpan = TimeSpan.FromSeconds(Math.Round(seconds));
            return timeSpan.TotalSeconds >= ONE_HOUR_IN_SECONDS ? timeSpan.ToString(@"hh\:mm\:ss") : timeSpan.ToString(@"mm\:ss");
        }

        public static string ConvertValueToPercentString(int value)
        {
            // The value 255 is shown as "-". Any other value gets a percent sign, so 42 becomes
            // "42%".
            return value != 255 ? $"{value}{"%"}" : "-";
        }

        public static string ConvertValueToPercentString(float value)
        {
            return value != 255 ? $"{value}{"%"}" : "-";
        }
    }
}
