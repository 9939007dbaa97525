// Stands in for OxyPlot.Xamarin.Forms (PlotView): a Forms view that holds an OxyPlot PlotModel.
using OxyPlot;

namespace OxyPlot.Xamarin.Forms
{
    /// <summary>
    /// Holds the model that a platform renderer draws; no renderer exists here.
    /// </summary>
    public class PlotView : global::Xamarin.Forms.View
    {
        public static readonly global::Xamarin.Forms.BindableProperty ModelProperty =
            global::Xamarin.Forms.BindableProperty.Create(nameof(Model), typeof(PlotModel), typeof(PlotView));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
