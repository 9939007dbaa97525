/*
 * Gives views a fixed set of named glyphs, each pairing a FontAwesome family name with one code
 * point, so a label can take its font family and text from a single object. Instances come only
 * from the private constructor and are exposed as static get-only properties, created once when
 * the type is first used. IconFont exposes the same two family names, and two of the code points
 * as ints, for views that set family and glyph apart.
 */
using Zalrevel.NeoBeat.Forms.Util;

namespace Zalrevel.NeoBeat.Forms
{
    /// <summary>
    /// One glyph of the FontAwesome fonts: the font family (FontAwesomeConstants) and its code point.
    /// </summary>
    public class Icon
    {
        /// <summary>
        /// Private, so outside code can't make instances; the static properties below are the only
        /// ones.
        /// </summary>
        private Icon(string fontName, char symbol)
        {
            FontName = fontName;
            Symbol = symbol;
        }

        public string FontName { get; }
        /// <summary>
        /// A single UTF-16 char, so only code points up to U+FFFF fit; each one shown here does.
        /// </summary>
        public char Symbol { get; }

        public static Icon Calendar { get; } = new Icon(FontAwesomeConstants.Regular, '\uf133');
        public static Icon Check { get; } = new Icon(FontAwesomeConstants.Regular, '\uf00c');
        /// <summary>
        /// Same code point as Check; only the font family tells the two apart.
        /// </summary>
        public static Icon CheckBold { get; } = new Icon(FontAwesomeConstants.Solid, '\uf00c');
        public static Icon ChevronRight { get; } = new Icon(FontAwesomeConstants.Regular, '\uf054');
        /// <summary>
        /// Same code point as IconFont.Times below.
        /// </summary>
        public static Icon Clear { get; } = new Icon(FontAwesomeConstants.Regular, '\uf00d');
        public static Icon CloudUpload { get; } = new Icon(FontAwesomeConstants.Regular, '\uf0ee');
        public static Icon ConnectedManikin { get; } = new Icon(FontAwesomeConstants.Solid, '\uf1e6');
        public static Icon Delete { get; } = new Icon(FontAwesomeConstants.Regular, '\uf2ed');
        public static Icon DeleteTrash { get; } = new Icon(FontAwesomeConstants.Solid, '\uf1f8');
        public static Icon DownloadTwo { get; } = new Icon(FontAwesomeConstants.Regular, '\uf019');
        public static Icon EditPen { get; } = new Icon(FontAwesomeConstants.Regular, '\uf303');
        public static Icon List { get; } = new Icon(FontAwesomeConstants.Regular, '\uf03a');
        public static Icon NeoBeatIconNoHeart { get; } = new Icon(FontAwesomeConstants.Regular, '\uf004');
        public static Icon NeoBeatIconWithHeart { get; } = new Icon(FontAwesomeConstants.Solid, '\uf21e');
        public static Icon NeoBeatOffCharger { get; } = new Icon(FontAwesomeConstants.Regular, '\uf240');
        public static Icon NeoBeatOnCharger { get; } = new Icon(FontAwesomeConstants.Solid, '\uf5e7');
        public static Icon Phone { get; } = new Icon(FontAwesomeConstants.Regular, '\uf3cd');
        public static Icon PlusCircle { get; } = new Icon(FontAwesomeConstants.Regular, '\uf055');
        public static Icon Settings { get; } = new Icon(FontAwesomeConstants.Regular, '\uf013');
        public static Icon Signal1 { get; } = new Icon(FontAwesomeConstants.Solid, '\uf68c');
        public static Icon Signal2 { get; } = new Icon(FontAwesomeConstants.Solid, '\uf68d');
        public static Icon Signal3 { get; } = new Icon(FontAwesomeConstants.Solid, '\uf68e');
        public static Icon Signal4 { get; } = new Icon(FontAwesomeConstants.Solid, '\uf68f');
        public static Icon Signal5 { get; } = new Icon(FontAwesomeConstants.Solid, '\uf012');
        public static Icon SortVerticalDownBold { get; } = new Icon(FontAwesomeConstants.Solid, '\uf160');
        public static Icon SortVerticalUpBold { get; } = new Icon(FontAwesomeConstants.Solid, '\uf161');
        public static Icon Start { get; } = new Icon(FontAwesomeConstants.Solid, '\uf04b');
        public static Icon StopWatch { get; } = new Icon(FontAwesomeConstants.Regular, '\uf2f2');
        public static Icon ZoomIn { get; } = new Icon(FontAwesomeConstants.Regular, '\uf00e');
        public static Icon ZoomOut { get; } = new Icon(FontAwesomeConstants.Regular, '\uf010');
    }

    /// <summary>
    /// Font families and code points for views that set them apart.
    /// </summary>
    public static class IconFont
    {
        /// <summary>
        /// Expression-bodied, so these read FontAwesomeConstants on each access and always match
        /// the families Icon uses.
        /// </summary>
        public static string FontAwesomeSolid => FontAwesomeConstants.Solid;
        public static string FontAwesomeRegular => FontAwesomeConstants.Regular;
        /// <summary>
        /// Ints rather than chars, so a view has to turn them into text before showing them; Times
        /// and Check hold the same code points as Icon.Clear.Symbol and Icon.Check.Symbol.
        /// </summary>
        public static int Times { get; } = 0xf00d;
        public static int Check { get; } = 0xf00c;
    }
}
