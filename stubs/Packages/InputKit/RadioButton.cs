// Stands in for the Xamarin.Forms.InputKit package: RadioButton (Plugin.InputKit.Shared.Controls).
using System;
using Xamarin.Forms;

namespace Plugin.InputKit.Shared.Controls
{
    /// <summary>
    /// A round mark followed by its text. A tap checks it, and its group unchecks the others.
    /// </summary>
    public class RadioButton : StackLayout
    {
        private readonly Label _mark = new Label();
        private readonly Label _text = new Label { VerticalTextAlignment = TextAlignment.Center };
        private bool _isChecked;

        public event EventHandler Clicked;

        public RadioButton()
        {
            Orientation = StackOrientation.Horizontal;
            Children.Add(_mark);
            Children.Add(_text);
            IsChecked = false;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) =>
            {
                if (IsEnabled && (Parent as VisualElement)?.IsEnabled != false)
                {
                    IsChecked = true;
                    Clicked?.Invoke(this, EventArgs.Empty);
                }
            };
            GestureRecognizers.Add(tap);
        }

        public string Text
        {
            get => _text.Text;
            set => _text.Text = value;
        }

        public double TextFontSize
        {
            get => _text.FontSize;
            set
            {
                _text.FontSize = value;
                _mark.FontSize = value;
            }
        }

        public Color TextColor
        {
            get => _text.TextColor;
            set => _text.TextColor = value;
        }

        /// <summary>
        /// The colour of the mark.
        /// </summary>
        public Color Color
        {
            get => _mark.TextColor;
            set => _mark.TextColor = value;
        }

        /// <summary>
        /// IsChecked, like the other properties here, is a plain property rather than a
        /// BindableProperty as in InputKit, so bindings and styles cannot set it and no change is
        /// reported.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                _mark.Text = value ? "\u25C9" : "\u25CB";
            }
        }
    }
}
