using System;
using System.Globalization;
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms
{
    /// <summary>
    /// Binds a view to the opposite of a bool.
    /// </summary>
    public class NegateBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
