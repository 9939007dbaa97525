// Stands in for OxyPlot.Xamarin.Forms' Android renderer start-up (PlotViewRenderer.Init).
namespace OxyPlot.Xamarin.Forms.Platform.Android
{
    public static class PlotViewRenderer
    {
        /// <summary>
        /// The plot view keeps its PlotModel as a Forms view here; there is no renderer to register.
        /// </summary>
        public static void Init()
        {
        }
    }
}
