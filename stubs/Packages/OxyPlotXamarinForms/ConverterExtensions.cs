// Stands in for OxyPlot.Xamarin.Forms (ConverterExtensions): Forms colour to OxyPlot colour.
namespace OxyPlot.Xamarin.Forms
{
    public static class ConverterExtensions
    {
        public static OxyColor ToOxyColor(this global::Xamarin.Forms.Color color)
        {
            return OxyColor.FromArgb((byte)(color.A * 255), (byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255));
        }
    }
}
