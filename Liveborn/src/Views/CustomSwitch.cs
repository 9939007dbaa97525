using Xamarin.Forms;

namespace Liveborn.Views
{
    /// <summary>
    /// A switch whose "on" colour the platform renderer takes from TintColor.
    /// </summary>
    public class CustomSwitch : Switch
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(CustomSwitch), Color.Default);

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }
    }
}
