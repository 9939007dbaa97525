/*
 * Shows BLE signal strength as up to five stacked FontAwesome signal icons in one grid cell. A
 * grey full-strength icon is always shown as a backdrop. RSSI changes pass through the bindable
 * property callback into UpdateSignalStrength, which maps them to a bar count. ToggleViews then
 * shows the first that many coloured icons.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Views
{
    public class SignalStrengthIndicator : Grid
    {
        /// <summary>
        /// The default of -100 maps to zero bars. The Rssi and Connected properties below read and
        /// write these bindable properties, so setting them runs the change callbacks.
        /// </summary>
        public static readonly BindableProperty RssiProperty = BindableProperty.Create("Rssi", typeof(int), typeof(SignalStrengthIndicator), -100, BindingMode.TwoWay, null, RssiPropertyChanged);
        /// <summary>
        /// Default false, two-way binding; changes go to ConnectedPropertyChanged.
        /// </summary>
        public static readonly BindableProperty ConnectedProperty = BindableProperty.Create("Connected", typeof(bool), typeof(SignalStrengthIndicator), false, BindingMode.TwoWay, null, ConnectedPropertyChanged);

        public int Rssi { get => (int)GetValue(RssiProperty); set => SetValue(RssiProperty, value); }
        public bool Connected { get => (bool)GetValue(ConnectedProperty); set => SetValue(ConnectedProperty, value); }

        #region properties

        /// <summary>
        /// The font size used for every icon label.
        /// </summary>
        private double _size;

        /// <summary>
        /// The bar count currently shown, 0 to 5. It starts at 0, matching the default RSSI of
        /// -100.
        /// </summary>
        private int _signalStrengthBars;

        /// <summary>
        /// The five coloured icon labels; the grey backdrop is not in this list.
        /// </summary>
        private List<Label> _bars;

        private static void ConnectedPropertyChanged(BindableObject bindableObject, object oldValue, object newValue)
        {
            Zalrevel.BLE.Log.Debug($"Connection status changed from {oldValue} to {newValue}");
            var indicator = (SignalStrengthIndicator)bindableObject;

            // The property already holds newValue at this point, so this assignment changes
            // nothing.
            indicator.Connected = (bool)newValue;
            // ToggleViews does not read Connected, so a connection change only reapplies the
            // current bar count.
            indicator.ToggleViews();
        }
        private static void RssiPropertyChanged(BindableObject bindableObject, object oldValue, object newValue)
        {
            ((SignalStrengthIndicator)bindableObject).UpdateSignalStrength((int)newValue);
        }

        private void UpdateSignalStrength(int newValue)
        {
            // An RSSI of 0 gives no bars. Otherwise the thresholds are exclusive: -59 gives 5, -60
            // gives 4, -70 gives 3, -90 gives 1, and -96 or lower gives 0.
            int signalStrengthBars = newValue == 0 ? 0 :
                newValue > -60 ? 5 :
                newValue > -68 ? 4 :
                newValue > -74 ? 3 :
                newValue > -82 ? 2 :
                newValue > -96 ? 1 : 0;

            // Visibility is only redrawn when the bar count changes.
            if (signalStrengthBars != _signalStrengthBars)
            {
                _signalStrengthBars = signalStrengthBars;

                ToggleViews();
            }
        }

        private void ToggleViews()
        {
            for (var i = 0; i < _bars.Count; i++)
            {
                // With 3 bars, labels 0, 1 and 2 are shown and labels 3 and 4 are hidden.
                _bars[i].IsVisible = i < _signalStrengthBars;
            }
        }


        #endregion

        public SignalStrengthIndicator() : this(20)
        {

        }

        /// <summary>
        /// Children are added without a row or column, so all of them overlap in the grid's first
        /// cell.
        /// </summary>
        public SignalStrengthIndicator(double size)
        {
            _size = size;
            _bars = new List<Label>();

            // Index 4 selects the full-strength icon, so the grey backdrop shows the outline of
            // every bar.
            var greyBar = GetBar(4);
            greyBar.TextColor = StyleGuideBase.GreyBackground;

            greyBar.IsVisible = true;

            Children.Add(greyBar);

            // Labels 0 to 4 use icons Signal1 to Signal5 in order, so showing the first n labels
            // shows n bars.
            for (int i = 0; i < 5; i++)
            {
                var label = GetBar(i);

                _bars.Add(label);

                Children.Add(label);
            }
        }

        private Label GetBar(int index)
        {
            var icon = GetSignalIcon(index);

            var label = new Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                FontFamily = icon.FontName,
                Text = icon.Symbol.ToString(),
                FontSize = _size,
                IsVisible = false,
                TextColor = StyleGuideBase.LightGrayText
            };
            // New labels start hidden in the light grey text colour.
            return label;
        }

        private Icon GetSignalIcon(int index)
        {
            switch (index)
            {
                case 0:
                    return Icon.Signal1;
                case 1:
                    return Icon.Signal2;
                case 2:
                    return Icon.Signal3;
                case 3:
                    return Icon.Signal4;
                // Any index above 3 maps to Signal5.
                default:
                    return Icon.Signal5;
            }
        }
    }
}
