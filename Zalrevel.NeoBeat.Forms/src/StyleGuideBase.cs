/*
 * Defines shared colours as static get-only properties, each parsed once from a hex string when
 * the class is first used. The class itself is not static, but its members are all static and are
 * read through the type name.
 */
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms
{
    /// <summary>
    /// Colours shared by the library's views and the app (whose StyleGuide adds its own).
    /// </summary>
    public class StyleGuideBase
    {
        /// <summary>
        /// Six hex digits with no alpha, so FromHex gives each of these colours full opacity.
        /// </summary>
        public static Color NeoBeatBlue { get; } = Color.FromHex("#0077C8");
        public static Color LGHGreen { get; } = Color.FromHex("#6CB33F");
        public static Color Gray { get; } = Color.FromHex("#808080");
        public static Color DarkGreyText { get; } = Color.FromHex("#4D4D4D");
        public static Color DarkerGrayText { get; } = Color.FromHex("#333333");
        public static Color LightGrayText { get; } = Color.FromHex("#999999");
        public static Color LightGray { get; } = Color.FromHex("#B3B3B3");
        public static Color LighterGray { get; } = Color.FromHex("#E6E6E6");
        public static Color GreyBackground { get; } = Color.FromHex("#F2F2F2");
        public static Color GreyButtonBackground { get; } = Color.FromHex("#666666");
    }
}
