using Liveborn.Debrief;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;

namespace Liveborn
{
    /// <summary>
    /// The app's colours, on top of the library's shared ones.
    /// </summary>
    public class StyleGuide : StyleGuideBase
    {
        public static Color QUATELINGreen { get; } = Color.FromHex("#3AAA35");
        public static Color CallToAction { get; } = Color.FromHex("#F39200");
        public static Color PulseColor { get; } = Color.FromHex("#80F39200");
        public static Color DeletedColor { get; } = Color.FromHex("#E30613");
        public static Color BeigeBackground { get; } = Color.FromHex("#F7F3EC");
        public static Color BluetoothColor { get; } = Color.FromHex("#0082FC");
        public static Color GreyBackgroundAfterClampCord { get; } = Color.FromHex("#D9D9D9");
        public static Color BpmGraphColor { get; } = Color.FromHex("#E30613");
        public static Color BpmGraphUncertainColor { get; } = Color.FromHex("#F4A6AA");
        public static Color HeartRateGridLines { get; } = Color.FromHex("#E6E6E6");
        public static Color GanttGraphColor { get; } = Color.FromHex("#88BDE0");
        public static Color GanttGraphBorderColor { get; } = Color.FromHex("#4A7FA6");
        public static Color GanttGraphBackgroundColor { get; } = Color.FromHex("#F5F9FC");

        /// <summary>
        /// The same colour as LightGrayText, under the spelling two views use.
        /// </summary>
        public static Color LightGreyText => LightGrayText;

        /// <summary>
        /// The activity's own colour from the debrief table, as drawn behind its name.
        /// </summary>
        public static Color GetBackGround(ActivityType activityType)
        {
            return Color.FromHex(ActivityColors.GetColorHex(activityType));
        }

        /// <summary>
        /// A dark shade of the activity's colour, readable on its background.
        /// </summary>
        public static Color GetForeGround(ActivityType activityType)
        {
            return GetBackGround(activityType).WithLuminosity(0.3);
        }
    }
}
