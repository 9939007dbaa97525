/*
 * Draws a round badge: a RoundedBox of size by size with corner radius half the size, and over it,
 * in a one-cell Grid, a centred white label that shows the bindable Text.
 */
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Views
{
    /// <summary>
    /// A short text (such as a count) on a round box of the given size.
    /// </summary>
    public class Badge : ContentView
    {
        /// <summary>
        /// Text reaches the label only through this handler, so a binding or setter after
        /// construction updates what is shown.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Badge), null,
            propertyChanged: (bindable, oldValue, newValue) => ((Badge)bindable)._label.Text = (string)newValue);

        private readonly RoundedBox _box;
        private readonly Label _label;

        public Badge(double size, double fontSize)
        {
            // Half the side as radius rounds the square into a circle, e.g. size 24 gives radius
            // 12.
            _box = new RoundedBox { WidthRequest = size, HeightRequest = size, CornerRadius = size / 2 };
            _label = new Label
            {
                FontSize = fontSize,
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            WidthRequest = size;
            HeightRequest = size;
            Content = new Grid { Children = { _box, _label } };
        }

        public Color BoxColor
        {
            get => _box.Color;
            set => _box.Color = value;
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
    }
}
