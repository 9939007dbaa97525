// Stands in for Android.Graphics: colours, rectangles, and text measuring with a Roboto-like metric.
using System.Linq;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b) : this(r, g, b, 255)
        {
        }

        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public byte A { get; }

        public static Color White => new Color(255, 255, 255);

        public static Color Black => new Color(0, 0, 0);
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode
        {
            Multiply = 13
        }
    }

    public class Rect : Java.Lang.Object
    {
        public int Left { get; set; }

        public int Top { get; set; }

        public int Right { get; set; }

        public int Bottom { get; set; }

        public int Width() => Right - Left;

        public int Height() => Bottom - Top;
    }

    public class Paint : Java.Lang.Object
    {
        private const string Narrow = "iljtfrI.,;:'!| ";
        private const string Wide = "mwMW@%";
        private const string Descending = "gjpqy,;";

        /// <summary>
        /// Text size in pixels.
        /// </summary>
        public float TextSize { get; set; } = 12;

        /// <summary>
        /// The smallest rectangle around the glyphs of text[start..end), from the baseline at 0.
        /// </summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            var part = text.Substring(start, end - start);
            // Each character counts a fixed share of the text size instead of a glyph's width:
            // "Hi" at 12 px gives 0.65 + 0.3 = 0.95 times 12, rounded up to 12.
            double width = part.Sum(c => Narrow.IndexOf(c) >= 0 ? 0.3 : Wide.IndexOf(c) >= 0 ? 0.85 : char.IsUpper(c) ? 0.65 : 0.55);
            bool tall = part.Any(c => char.IsUpper(c) || char.IsDigit(c) || "bdfhklt".IndexOf(c) >= 0);
            bounds.Left = 0;
            bounds.Right = (int)System.Math.Ceiling(width * TextSize);
            bounds.Top = part.Trim().Length == 0 ? 0 : -(int)System.Math.Ceiling((tall ? 0.72 : 0.53) * TextSize);
            bounds.Bottom = part.Any(c => Descending.IndexOf(c) >= 0) ? (int)System.Math.Ceiling(0.21 * TextSize) : 0;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Color? ColorFilter { get; private set; }

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            // Keeps the colour only and ignores the mode, which Android uses to blend it.
            ColorFilter = color;
        }
    }
}
