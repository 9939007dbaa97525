/*
 * Holds a phone-versus-NeoBeat UTC comparison, keeping the measured round trip as the error margin
 * and deciding when the NeoBeat clock needs setting.
 */
using System;

namespace Zalrevel.NeoBeat.Forms.BLE
{
    public class NeoBeatClockStatus
    {
        public NeoBeatClockStatus(DateTime deviceDateTimeUtc, DateTime neoBeatDateTimeUtc, int errorMarginMilliseconds)
        {
            DeviceDateTimeUtc = deviceDateTimeUtc;
            NeoBeatDateTimeUtc = neoBeatDateTimeUtc;
            ErrorMarginMilliseconds = errorMarginMilliseconds;
        }
        public DateTime DeviceDateTimeUtc { get; }

        public DateTime NeoBeatDateTimeUtc { get; }

        public int ErrorMarginMilliseconds { get; }

        /// <summary>
        /// Truncated toward zero: the phone 2.9 s ahead gives 2, and 3.1 s ahead gives 3.
        /// </summary>
        public int DiffSeconds { get { return (int)DeviceDateTimeUtc.Subtract(NeoBeatDateTimeUtc).TotalSeconds; } }
        /// <summary>
        /// Only a NeoBeat lagging by 3 or more whole seconds counts; a NeoBeat running ahead gives
        /// a negative diff and never triggers.
        /// </summary>
        public bool NeedsAdjusting { get { return DiffSeconds > 2; } }

        static string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public override string ToString()
        {
            return $"NeoBeat:{NeoBeatDateTimeUtc.ToString(DateFormat)},Device:{DeviceDateTimeUtc.ToString(DateFormat)},Diff:{DiffSeconds}s";
        }
    }
}
