/*
 * Holds the names of three FontAwesome font families as static strings.
 */
namespace Zalrevel.NeoBeat.Forms.Util
{
    public class FontAwesomeConstants
    {
        public FontAwesomeConstants()
        {
        }

        public static string Regular = "FontAwesomeRegular";
        public static string Solid = "FontAwesomeSolid";
        public static string Thin = "FontAwesomeThin";
    }
}
