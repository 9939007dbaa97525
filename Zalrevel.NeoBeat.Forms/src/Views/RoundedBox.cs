/*
 * A BoxView with a bindable CornerRadius, a double that defaults to 0.
 */
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Views
{
    public class RoundedBox : BoxView
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create("CornerRadius", typeof(double), typeof(RoundedBox), 0.0);

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }
}
