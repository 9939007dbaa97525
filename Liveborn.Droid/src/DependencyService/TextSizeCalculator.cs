/*
 * Measures a string's tight pixel bounds with the paint of a throwaway TextView set to the given
 * font size. It then divides the height or width by the scaled density and adds padding.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.TextSizeCalculator))]
namespace Liveborn.Droid.DependencyService
{
    public class TextSizeCalculator : ITextSizeCalculator
    {
        /// <summary>
        /// This is added to every result, so an empty string measures 6.
        /// </summary>
        private const double SizeBuffer = 6;
        public double CalculateHeight(string text, float fontSize)
        {

            Rect androidBounds = new Rect();

            TextView t = new TextView(MainActivity.Instance);
            t.TextSize = fontSize;

            Paint paint = t.Paint;

            paint.GetTextBounds(text, 0, text.Length, androidBounds);

            int height = androidBounds.Height();

            // Example: a bounds height of 42 px at a scaled density of 3 gives 42 / 3 + 6 = 20.
            return height / Resources.System.DisplayMetrics.ScaledDensity + SizeBuffer;
        }

        public double CalculateWidth(string text, float fontSize)
        {
            Rect androidBounds = new Rect();

            TextView t = new TextView(MainActivity.Instance);
            t.TextSize = fontSize;

            Paint paint = t.Paint;

            paint.GetTextBounds(text, 0, text.Length, androidBounds);

            int width = androidBounds.Width();

            return width / Resources.System.DisplayMetrics.ScaledDensity + SizeBuffer;
        }
    }
}
