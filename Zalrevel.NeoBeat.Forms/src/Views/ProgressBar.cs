/*
 * Draws a horizontal progress bar as a Frame holding an AbsoluteLayout with two layers that both
 * fill it. The background layer holds the inverted label, and the foreground layer is drawn on
 * top, holding the percent label. The foreground's width follows the reported progress. The colour
 * setters paint each layer and colour the other layer's label to match, and they need the child
 * views that the constructor creates.
 */
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Views
{
    public class ProgressBar : Frame
    {
        #region properties

        private int _barHeight;
        public int BarHeight
        {
            get => _barHeight;
            set
            {
                _barHeight = value;
                // The frame's height follows the bar height through HeightRequest.
                HeightRequest = _barHeight;
            }
        }

        private Color _progressColor;
        public Color ProgressColor
        {
            get => _progressColor;
            set
            {
                _progressColor = value;
                // The label on the background layer uses the progress colour, so it stands out
                // against the unfilled part.
                ProgressForeground.BackgroundColor = _progressColor;
                ProgressPercentInverted.TextColor = _progressColor;
            }
        }

        private Color _progressBackgroundColor;
        public Color ProgressBackgroundColor
        {
            get => _progressBackgroundColor;
            set
            {
                _progressBackgroundColor = value;
                // The label on the foreground layer uses the background colour, so it stands out
                // against the filled part.
                ProgressBackground.BackgroundColor = _progressBackgroundColor;
                ProgressPercent.TextColor = _progressBackgroundColor;
            }
        }

        public AbsoluteLayout ProgressContainer;
        public Label ProgressPercentInverted;
        public Label ProgressPercent;
        public StackLayout ProgressBackground;
        public StackLayout ProgressForeground;

        #endregion

        public ProgressBar()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand;
            Padding = 0;
            HasShadow = false;
            // The border colour is fixed here; none of the colour properties changes it.
            BorderColor = StyleGuideBase.NeoBeatBlue;

            CornerRadius = 0;

            ProgressPercentInverted = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
            };

            ProgressBackground = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    ProgressPercentInverted
                }
            };

            // Proportional bounds (0, 0, 1, 1) with AbsoluteLayoutFlags.All make the layer fill
            // the whole container.
            AbsoluteLayout.SetLayoutBounds(ProgressBackground, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(ProgressBackground, AbsoluteLayoutFlags.All);

            ProgressPercent = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
            };

            AbsoluteLayout.SetLayoutBounds(ProgressPercent, new Rectangle(0.5, 0.5, 1, 1));
            AbsoluteLayout.SetLayoutFlags(ProgressPercent, AbsoluteLayoutFlags.All);

            ProgressForeground = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 0,
                Children = {
                    ProgressPercent
                }
            };

            AbsoluteLayout.SetLayoutBounds(ProgressForeground, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(ProgressForeground, AbsoluteLayoutFlags.All);

            ProgressContainer = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    ProgressBackground,
                    ProgressForeground
                }
            };

            Content = ProgressContainer;
        }

        /// <summary>
        /// Progress is a fraction of the bar's current Width, so 0.25 on a 300-wide bar gives 75.
        /// The work is marshalled to the main thread, so the method can be called from any thread.
        /// </summary>
        public void PublishProgress(double progress)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Placed at the start, the foreground is laid out at its width request, so the
                // request keeps the progress when the container lays out again.
                ProgressForeground.WidthRequest = Width * progress;
                // Animates to the new width over 10 ms with linear easing, keeping the current
                // position and height.
                ProgressForeground.LayoutTo(new Rectangle(ProgressForeground.X, ProgressForeground.Y, Width * progress, ProgressForeground.Height), 10, Easing.Linear);
            });
        }

        /// <summary>
        /// Clears only the foreground label's text and resets the width request to zero without
        /// animation.
        /// </summary>
        public void FinishUpProgress()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ProgressPercent.Text = "";
                ProgressForeground.WidthRequest = 0;
            });
        }
    }
}
