using Xamarin.Forms;

namespace Liveborn.Views
{
    /// <summary>
    /// An AbsoluteLayout that lays its children out again whenever one of them changes size, so a
    /// zoomed chart wider than the layout is placed anew.
    /// </summary>
    public class ResizableAbsoluteLayout : AbsoluteLayout
    {
        protected override void OnChildMeasureInvalidated()
        {
            base.OnChildMeasureInvalidated();
            InvalidateLayout();
        }
    }
}
