/*
 * Builds the header panel of the session registration screen: elapsed time on the left, a button
 * for choosing a heart-rate monitor in the middle, and the monitor name above its beats-per-minute
 * value on the right. The page binds the time, the name and the button from outside, and it pushes
 * heart-rate readings into UpdateNeoBeatData. That method maps each reading's rate and signal
 * quality to a text and a colour. For an attached or unknown signal with no rate, it starts a 200
 * ms timer that alternates two dot patterns in place of a number. The flag, the timer and its
 * Elapsed subscription are shared state that UpdateNeoBeatData, Reset and ResetBpm keep in step.
 */
using System.Timers;
using Liveborn.Debrief;
using Zalrevel.BLE;

using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms.Views;

using Xamarin.Forms;

#pragma warning disable 4014

namespace Liveborn.Tabs.SessionRegistration
{
    public class FrontPageTopPanel : ContentView
    {
        /// <summary>
        /// This is the large label size, raised by half on anything but a phone. For example, a
        /// large size of 20 becomes 30 on a tablet.
        /// </summary>
        private static readonly double HeaderPanelFontSize =
            Device.GetNamedSize(NamedSize.Large, typeof(Label))*(Device.Idiom == TargetIdiom.Phone ? 1.0 : 1.5);
        /// <summary>
        /// Public so the page can bind its text to the elapsed time.
        /// </summary>
        public readonly Label TimeValueLabel;
        /// <summary>
        /// Private, so its text is written only by UpdateNeoBeatData, Timer_Elapsed, Reset and
        /// ResetBpm.
        /// </summary>
        private readonly Label _bpmValue;
        public readonly Label NeoBeatNameLabel;
        /// <summary>
        /// Public so the page can bind the badge and the visibility and can handle Clicked.
        /// </summary>
        public readonly Tabs.SessionRegistration.ChangeNeoBeat.ShowNeoBeatsButton ShowNeoBeatsButton;
        private System.Threading.SemaphoreSlim _switchNeoBeatSemaphore;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a pool thread, so its handler must hand label
        /// changes to the main thread.
        /// </summary>
        private readonly Timer _snowTimer;
        /// <summary>
        /// Set when the timer starts (and by its ticks), and cleared by any reading that stops the
        /// animation and by the resets.
        /// </summary>
        private bool _snowAnimationTimerIsRunning;

        /// <summary>
        /// Only the parity of this counter matters; it picks which of the two dot patterns a tick
        /// shows.
        /// </summary>
        private int _snowCounter;

        public FrontPageTopPanel()
        {
            _switchNeoBeatSemaphore = new System.Threading.SemaphoreSlim(1);
            // The timer is created stopped and without a handler. UpdateNeoBeatData attaches
            // Timer_Elapsed and starts it the first time an animated reading arrives.
            _snowTimer = new Timer(200);

            // This placeholder shows until the page's binding supplies the elapsed time.
            TimeValueLabel = GetValueLabel("00:00");
            TimeValueLabel.HorizontalOptions = LayoutOptions.Start;
            TimeValueLabel.VerticalOptions = LayoutOptions.Center;
            var timerIcon = GetFontIcon(Zalrevel.NeoBeat.Forms.Icon.StopWatch);
            timerIcon.TextColor = StyleGuide.GreyButtonBackground;
            timerIcon.VerticalOptions = LayoutOptions.Center;
            timerIcon.FontSize = HeaderPanelFontSize;
            timerIcon.FontAttributes = FontAttributes.None;

            // "--" is the no-reading text, the same one Reset restores.
            _bpmValue = GetValueLabel("--");
            _bpmValue.HorizontalOptions = LayoutOptions.End;
            _bpmValue.VerticalOptions = LayoutOptions.Center;
            _bpmValue.TextColor = StyleGuide.GreyButtonBackground;

            var heartIcon = GetFontIcon(Zalrevel.NeoBeat.Forms.Icon.NeoBeatIconWithHeart);
            heartIcon.VerticalOptions = LayoutOptions.Center;
            heartIcon.FontSize = HeaderPanelFontSize;
            heartIcon.TextColor = StyleGuide.GreyButtonBackground;

            // Spacing scales with the screen width; a width of 320 gives a spacing of 2.
            var timerLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Spacing = App.ScreenWidth / 160.0,
                Children =
                {
                    TimeValueLabel,
                    timerIcon
                }
            };
            var neoLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Spacing = App.IsPhone ? 8 : 16,
                VerticalOptions = LayoutOptions.End,
                Children =
                {
                    _bpmValue,
                    heartIcon
                }
            };
            NeoBeatNameLabel = new NeoLabel(App.IsPhone)
            {
                HorizontalTextAlignment = TextAlignment.End,
                Text = ""
            };
            var nameWithIcon = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.End,
                Children =
                {
                    NeoBeatNameLabel,
                    neoLayout
                }
            };

            // The header row is 5% of the screen width, so a width of 400 gives a 20-unit row.
            var headerRowHeight = App.ScreenWidth * 0.05;
            var topGrid = new Grid
            {
                Padding = new Thickness(16,32,16,16),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            ShowNeoBeatsButton = new Tabs.SessionRegistration.ChangeNeoBeat.ShowNeoBeatsButton
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Center
            };
            topGrid.HorizontalOptions = LayoutOptions.FillAndExpand;
            topGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(headerRowHeight) });
            // All three columns have the same star weight, so each gets a third of the width.
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.33, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.33, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.33, GridUnitType.Star) });
            topGrid.Children.Add(timerLayout, 0, 0);
            topGrid.Children.Add(ShowNeoBeatsButton, 1, 0);
            topGrid.Children.Add(nameWithIcon, 2, 0);

            // This empty stack only reserves a strip 1.2 times the default label size above the
            // grid.
            var topViewLine = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = 1.2f * Device.GetNamedSize(NamedSize.Default, typeof(Label)),
                Padding = new Thickness(0, 0, 0, 0)
            };

            // The panel stacks the spacer strip, the three-column grid and a 2-unit grey rule.
            Content = new StackLayout
            {
               Children =
                {
                    topViewLine,
                    topGrid,
                    new BoxView
                    {
                        Color = Color.Gray,
                        HeightRequest = 2
                    }
                }
            };
        }

        /// <summary>
        /// The text and colour are worked out on the calling thread, and only the label writes are
        /// queued to the main thread. A positive rate is shown as a number only for Good, Fair or
        /// Attached quality; every other combination gets a marker text. For example, a rate of 142
        /// at Fair shows "142" in light grey.
        /// </summary>
        internal void UpdateNeoBeatData(Zalrevel.NeoBeat.HeartRateParametrized heartRateParametrized)
        {
            string bpmValueText; Color textColor;
            // This value is consulted only when the rate is not positive.
            var containsFlatlineValue =
                heartRateParametrized.SignalQuality == Signal.Attached ||
                heartRateParametrized.SignalQuality == Signal.Unknown;
            if (heartRateParametrized.HeartRate > 0)
            {
                if (heartRateParametrized.SignalQuality == Signal.Good 
                    || heartRateParametrized.SignalQuality == Signal.Fair 
                    || heartRateParametrized.SignalQuality == Signal.Attached)
                {
                    bpmValueText = heartRateParametrized.HeartRate.ToString();
                    // Good quality gets the darker grey; Fair and Attached get light grey.
                    textColor = heartRateParametrized.SignalQuality==Signal.Good ? Zalrevel.NeoBeat.Forms.StyleGuideBase.GreyButtonBackground : Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGray;
                }
                else if (heartRateParametrized.SignalQuality == Signal.Unknown)
                {
                    // Unknown quality with a positive rate shows a dot pattern instead of the
                    // number.
                    bpmValueText = ":·:·:";
                    textColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGray;
                }
                else
                {
                    // Any other quality with a positive rate is shown as no reading.
                    bpmValueText = "--";
                    textColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.GreyButtonBackground;
                }
            }
            else if(heartRateParametrized.SignalQuality == Signal.Good || heartRateParametrized.SignalQuality == Signal.Fair)
            { 
                // Good or Fair quality without a positive rate means the monitor reports a signal
                // but no rate yet.
                bpmValueText = "-?-";
                textColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGray;
            }
            else if (containsFlatlineValue)
            {
                // A rate that is not positive also satisfies the "below 1" test further down. In
                // this case the main-thread block leaves the text to the animation and applies
                // only this colour.
                bpmValueText = ":·:·:";
                textColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGray;
            }
            else
            {
                bpmValueText = "--";
                textColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.GreyButtonBackground;
            }

            // The animate-or-stop decision is also made on the main thread, so the flag and the
            // subscription change on the same thread as Reset's changes.
            Device.BeginInvokeOnMainThread(() =>
            {
                // This is the same quality test as containsFlatlineValue, paired with a rate below
                // 1.
                if ((heartRateParametrized.SignalQuality == Signal.Attached ||
                    heartRateParametrized.SignalQuality == Signal.Unknown) &&
                    heartRateParametrized.HeartRate < 1)
                {
                    // The flag is set as the handler is subscribed, so it is subscribed once.
                    if (!_snowAnimationTimerIsRunning)
                    {
                        _snowAnimationTimerIsRunning = true;
                        _snowTimer.Elapsed += Timer_Elapsed;
                        _snowTimer.Start();
                    }
                }
                else
                {
                    // Every other reading stops the animation. Removing a handler that is not
                    // attached does nothing, so running this on each reading has no further
                    // effect.
                    _snowAnimationTimerIsRunning = false;
                    _snowTimer.Stop();
                    _snowTimer.Elapsed -= Timer_Elapsed;

                    _bpmValue.Text = bpmValueText;
                }

                // The colour is applied in both branches, so while the dots animate they take the
                // light grey chosen above.
                _bpmValue.TextColor = textColor;
            });
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that arrives after Stop has cleared the flag sets it again.
            if (!_snowAnimationTimerIsRunning)
            {
                _snowAnimationTimerIsRunning = true;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                // The counter is read and bumped on the main thread. Even values show "·:·:·" and
                // odd values ":·:·:", so counts 0, 1, 2 give first, second, first.
                _bpmValue.Text = _snowCounter++ % 2 == 0 ? "·:·:·" : ":·:·:";
            })
            ;
        }

        /// <summary>
        /// Value labels are bold and grey at the header size; callers override alignment and
        /// colour.
        /// </summary>
        private Label GetValueLabel(string text) => new Label
        {
            TextColor = Color.Gray,
            FontAttributes = FontAttributes.Bold,
            FontSize = HeaderPanelFontSize,
            Text = text
        };

        /// <summary>
        /// Renders the icon's symbol character in the icon's own font. It is public and static, so
        /// other views can build the same icon labels.
        /// </summary>
        public static Label GetFontIcon(Zalrevel.NeoBeat.Forms.Icon icon) => new Label
        {
            VerticalOptions = LayoutOptions.Center,
            FontFamily = icon.FontName,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Text = icon.Symbol.ToString(),
        };
        
        /// <summary>
        /// Puts the panel back to its idle state at session reset. It expects to be called on the
        /// main thread.
        /// </summary>
        internal void Reset()
        {
            // Unlike ResetBpm, this writes immediately and restores the dashes rather than a
            // blank.
            _bpmValue.Text = "--";
            _snowAnimationTimerIsRunning = false;
            _snowTimer.Stop();
            _snowTimer.Elapsed -= Timer_Elapsed;
            _switchNeoBeatSemaphore.Release();
        }

        /// <summary>
        /// Used on monitor disconnect. It blanks the value and stops the animation, so the next
        /// animated reading starts it again.
        /// </summary>
        public void ResetBpm()
        {
            // Stop runs on the caller's thread. The flag, the unsubscribe and the blank text are
            // queued to the main thread.
            _snowTimer.Stop();
            Device.BeginInvokeOnMainThread(() =>
            {
                _snowAnimationTimerIsRunning = false;
                _snowTimer.Elapsed -= Timer_Elapsed;
                // A single space blanks the value, so a disconnect looks different from a reset,
                // which shows "--".
                _bpmValue.Text = " ";
            });
        }
    }
}
