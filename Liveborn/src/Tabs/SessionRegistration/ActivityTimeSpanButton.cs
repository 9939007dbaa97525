/*
 * Builds the session-registration grid of activity buttons and the round toggle button that times
 * one activity. ActivityButtonsPanel creates one ActivityTimeSpanButton (or the simplified
 * breathing variant) per time-span activity and one ActivityTimeStampButton per time-stamp
 * activity. It places them in a fixed grid whose layout differs between full and simplified mode,
 * and re-raises each button's registration events through its own events. Tapping an
 * ActivityTimeSpanButton starts timing with a UTC start, a highlight and a looping pulse; tapping
 * again stops it and raises a TappedActivity, while a left swipe during timing reports it as
 * Deleted instead. Suction and ventilation exclude each other, and the panel's Start and
 * EndSession are passed on to every button.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Models;
using Liveborn.Models.Util;
using Liveborn.Services;
using Liveborn.Util;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Icon = Zalrevel.NeoBeat.Forms.Icon;

namespace Liveborn.Tabs.SessionRegistration
{
    public class ActivityButtonsPanel : ContentView
    {
        /// <summary>
        /// Gap in device-independent units between columns and at the grid's outer edges; narrower
        /// on phones.
        /// </summary>
        private static readonly double IconSpacing = App.IsPhone ? 2 : 10;
        /// <summary>
        /// Every created button keyed by its activity type, used both to place buttons in the grid
        /// and to pass Start/EndSession to all of them; Dictionary.Add throws if a type appears in
        /// both the time-span and time-stamp lists.
        /// </summary>
        private readonly Dictionary<Debrief.ActivityType, View> _gridButtons;
        /// <summary>
        /// Kept so TimeSpanButtonToggled can tell which of the two mutually exclusive buttons was
        /// started and stop the other one.
        /// </summary>
        private ActivityTimeSpanButton _suctionButton;
        private ActivityTimeSpanButton _ventilationButton;
        public event EventHandler<ActivityTimeSpanButton.TappedActivity> NewActivityRegistered;
        public event EventHandler<ActivityTimeStampButton.TimeStampActivity> NewTimeStampActivityRegistered;

        public ActivityButtonsPanel(float width, bool isInSimplifiedMode)
        {
            _gridButtons = new Dictionary<Debrief.ActivityType, View>();
            var columns = isInSimplifiedMode ? 3 : 4;
            // Subtracts the inner gaps plus both edge margins, then always divides by four.
            // Example on a phone with width 400: full mode gives (400 - (2*3 + 4)) / 4 = 97.5,
            // simplified mode gives (400 - (2*2 + 4)) / 4 = 98.
            var groupWidth = (float) ((width - (IconSpacing * (columns - 1) + IconSpacing * 2)) / 4);
            
            var buttonActivities = isInSimplifiedMode ? ActivityDefinitions.SimplifiedTimeSpanActivities : ActivityDefinitions.TimeSpanActivities;
            foreach (Debrief.ActivityType it in buttonActivities)
            {
                ActivityTimeSpanButton button;
                // Only breathing in simplified mode uses the subclass; every other time-span
                // button is centred in its cell.
                if (isInSimplifiedMode && it == Debrief.ActivityType.Breathing)
                {
                    button = new SimplifiedBreathingTimeSpanButton(it, groupWidth);
                }
                else
                {
                    button = new ActivityTimeSpanButton(it, groupWidth)
                        {HorizontalOptions = LayoutOptions.Center};
                }

                // Forwards the original sender so subscribers of the panel still know which button
                // reported.
                button.NewActivityRegistered += (sender, newActivity) =>
                {
                    NewActivityRegistered?.Invoke(sender, newActivity);
                };

                // Only suction and ventilation subscribe to ActivityStarted, which feeds the
                // exclusivity check in TimeSpanButtonToggled.
                if (it == Debrief.ActivityType.Suction)
                {
                    _suctionButton = button;
                    button.ActivityStarted += TimeSpanButtonToggled;
                }

                if (it == Debrief.ActivityType.Ventilation)
                {
                    _ventilationButton = button;
                    button.ActivityStarted += TimeSpanButtonToggled;
                }

                _gridButtons.Add(it, button);
            }

            var timeStampActivities = isInSimplifiedMode ? ActivityDefinitions.SimplifiedTimeStampActivities : ActivityDefinitions.TimeStampActivities;
            foreach (Debrief.ActivityType it in timeStampActivities)
            {
                var button = new ActivityTimeStampButton(it);
                button.NewTimeStampActivityRegistered += (sender, newActivity) =>
                {
                    NewTimeStampActivityRegistered?.Invoke(sender, newActivity);
                };
                _gridButtons.Add(it, button);
            }

            var grid = new Grid
            {
                Margin = new Thickness(IconSpacing, 0),
                RowSpacing = App.ScreenWidth / 40,
                ColumnSpacing = IconSpacing,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start
            };

            // Star-sized columns share the width equally; the three rows are auto-sized to their
            // buttons in both modes.
            for (var i = 0; i < columns; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Star});
            }
            for (var i = 0; i < 3; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
            }

            // Simplified layout: breathing alone in the middle of row 0, three buttons in row 1,
            // and ClampCord across all three columns of row 2, inset by three quarters of
            // groupWidth on each side. Each lookup throws KeyNotFoundException if the activity
            // lists lack that type.
            if (isInSimplifiedMode)
            {
                grid.Children.Add(_gridButtons[Debrief.ActivityType.Breathing], 1, 0);
                grid.Children.Add(_gridButtons[Debrief.ActivityType.DryStimulate], 0, 1);
                grid.Children.Add(_gridButtons[Debrief.ActivityType.Suction], 1, 1);
                grid.Children.Add(_gridButtons[Debrief.ActivityType.Ventilation], 2, 1);
            
                var deliveryButton = _gridButtons[Debrief.ActivityType.ClampCord];
                deliveryButton.Margin = new Thickness(groupWidth * 3d / 4d, 0);
                grid.Children.Add(deliveryButton,0,2);
                Grid.SetColumnSpan(deliveryButton, 3);
            }
            else
            {
                // Full layout: four time-span buttons one per column in row 0, then the four
                // remaining buttons in pairs of columns across rows 1 and 2.
                grid.Children.Add(_gridButtons[Debrief.ActivityType.SkinToSkin], 0, 0);
                grid.Children.Add(_gridButtons[Debrief.ActivityType.DryStimulate], 1, 0);
                grid.Children.Add(_gridButtons[Debrief.ActivityType.Suction], 2, 0);
                grid.Children.Add(_gridButtons[Debrief.ActivityType.Ventilation], 3, 0);

                grid.Children.Add(_gridButtons[Debrief.ActivityType.ClampCord], 0, 1);
                Grid.SetColumnSpan(_gridButtons[Debrief.ActivityType.ClampCord], 2);
                
                grid.Children.Add(_gridButtons[Debrief.ActivityType.ImproveVentilation], 2, 1);
                Grid.SetColumnSpan(_gridButtons[Debrief.ActivityType.ImproveVentilation], 2);
                
                grid.Children.Add(_gridButtons[Debrief.ActivityType.Other], 0, 2);
                Grid.SetColumnSpan(_gridButtons[Debrief.ActivityType.Other], 2);

                grid.Children.Add(_gridButtons[Debrief.ActivityType.CheckHr], 2, 2);
                Grid.SetColumnSpan(_gridButtons[Debrief.ActivityType.CheckHr], 2);
            }

            Content = grid;
        }

        /// <summary>
        /// Runs when suction or ventilation starts; any other sender is ignored and the bool is not
        /// read. Stopping the partner goes through StopActivity, so the partner's interval is still
        /// reported before it resets.
        /// </summary>
        private void TimeSpanButtonToggled(object sender, bool e)
        {
            if (!(sender is ActivityTimeSpanButton b))
            {
                return;
            }

            if (b.Equals(_suctionButton))
            {
                if (_ventilationButton.ActivityHaveStarted())
                {
                    _ventilationButton.StopActivity();
                }
            }
            else if (b.Equals(_ventilationButton))
            {
                if (_suctionButton.ActivityHaveStarted())
                {
                    _suctionButton.StopActivity();
                }
            }
        }

        /// <summary>
        /// Views are type-checked because the dictionary holds both button kinds; running time-span
        /// buttons get stopped and reported.
        /// </summary>
        internal void EndSession()
        {
            foreach (View it in _gridButtons.Values)
            {
                (it as ActivityTimeSpanButton)?.EndSession();
                (it as ActivityTimeStampButton)?.EndSession();
            }
        }

        /// <summary>
        /// Passes StartSession to every button; the base ActivityTimeSpanButton version does
        /// nothing, so only overrides react.
        /// </summary>
        public void Start()
        {
            foreach (var it in _gridButtons.Values)
            {
                (it as ActivityTimeSpanButton)?.StartSession();
                (it as ActivityTimeStampButton)?.StartSession();
            }
        }
    }

    /// <summary>
    /// Round button that times one activity; it is idle while ActivityStart is null and running
    /// while it holds a value. It implements ISwipeCallBack to undo a running activity on a left
    /// swipe.
    /// </summary>
    public class ActivityTimeSpanButton : ContentView, ISwipeCallBack
    {
        /// <summary>
        /// Event payload with UTC Start and Stop; Deleted is true only when a left swipe undid the
        /// activity.
        /// </summary>
        public class TappedActivity
        {
            public Debrief.ActivityType Type;
            public DateTime Start;
            public DateTime Stop;
            public bool Deleted;
        }
        public event EventHandler<TappedActivity> NewActivityRegistered;
        /// <summary>
        /// Raised with true after each start made through ToggleButton; the panel listens to it
        /// only for suction and ventilation.
        /// </summary>
        public event EventHandler<bool> ActivityStarted;

        /// <summary>
        /// Lets subclasses raise NewActivityRegistered, since a C# event can only be invoked from
        /// its declaring class.
        /// </summary>
        protected void InvokeNewActivityRegistered(object sender, TappedActivity tappedActivity)
        {
            NewActivityRegistered?.Invoke(sender,tappedActivity);
        }

        protected Debrief.ActivityType ActivityType;
        protected Frame _imageFrame;
        /// <summary>
        /// UTC time of the tap that started the current activity; non-null exactly while running.
        /// </summary>
        protected DateTime? ActivityStart;
        protected Frame _deleteFrame;
        private Frame _pulseFrame;
        /// <summary>
        /// Read by the animation completion callbacks to end the pulse loop instead of chaining the
        /// next fade.
        /// </summary>
        private bool _cancelClicked;
        /// <summary>
        /// Names under which the fades are committed on this view, so AbortAnimation can stop them.
        /// </summary>
        private readonly string _fadeInAnimationName = "_fadeInAnimationName";
        private readonly string _fadeOutAnimationName = "_fadeOutAnimationName";
        private Animation _fadeInAnim;
        private Animation _fadeOutAnim;
        /// <summary>
        /// Static, so every button shares this idle colour; a change shows on each button at its
        /// next reset.
        /// </summary>
        public static Color InactiveBackgroundColor = Color.White;

        public ActivityTimeSpanButton(Debrief.ActivityType type, float buttonSize)
        {
            ActivityType = type;
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            // Both animations only set the pulse frame's opacity, from 0 to 1 or from 1 to 0.
            _fadeInAnim = new Animation(v => _pulseFrame.Opacity = v, 0, 1);
            _fadeOutAnim = new Animation(v => _pulseFrame.Opacity = v, 1, 0);

            // Icon is two thirds of the button diameter, e.g. buttonSize 90 gives a 60 by 60
            // image.
            var image = new Image
            {
                Source = ActivityDefinitions.GetImageSourceFromActivityType(type),
                WidthRequest = buttonSize * 2 / 3,
                HeightRequest = buttonSize * 2 / 3,
                Aspect = Aspect.AspectFit
            };

            // CornerRadius of half the size turns the square frame into a circle.
            _imageFrame = new Frame
            {
                Content = image,
                HasShadow = true,
                Visual = VisualMarker.Material,
                BackgroundColor = InactiveBackgroundColor,
                HeightRequest = buttonSize,
                WidthRequest = buttonSize,
                CornerRadius = buttonSize / 2
            };

            var deleteTextLabel = new Label()
            {
                FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Small : NamedSize.Large, typeof(Label)) * 2,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontFamily = Icon.Clear.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                Text = Icon.Clear.Symbol.ToString(),
                TextColor = Color.White
            };

            // Hidden circle behind the image, shown only while a left swipe slides the image away.
            _deleteFrame = new Frame
            {
                Content = deleteTextLabel,
                BackgroundColor = StyleGuide.DeletedColor,
                IsVisible = false,
                HasShadow = false,
                HeightRequest = buttonSize,
                WidthRequest = buttonSize,
                CornerRadius = buttonSize / 2
            };

            _pulseFrame = new Frame
            {
                Content = new Label(),
                BackgroundColor = StyleGuide.PulseColor,
                HasShadow = false,
                HeightRequest = buttonSize,
                WidthRequest = buttonSize,
                CornerRadius = buttonSize / 2
            };

            // Later children draw on top, so the image frame covers the delete frame and the pulse
            // frame; the pulse shows only as a ring once scaled to 1.2.
            grid.Children.Add(_pulseFrame, 0, 0);
            grid.Children.Add(_deleteFrame, 0, 0);
            grid.Children.Add(_imageFrame, 0, 0);

            grid.HorizontalOptions = LayoutOptions.Center;
            grid.WidthRequest = buttonSize;
            grid.HeightRequest = buttonSize;
            var stackLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = App.ScreenWidth / 80,
                Children = {
                    grid,
                    new NeoLabel(App.IsPhone)
                    {
                        Text = ActivityDefinitions.GetActivityTypeName(type),
                        FontAttributes = Device.Idiom == TargetIdiom.Phone ? FontAttributes.None : FontAttributes.Bold,
                        HorizontalTextAlignment = TextAlignment.Center
                    }
                }
            };

            // Taps and tiny swipes anywhere on the icon-and-label stack toggle the button;
            // SwipeListener reports other swipes to this instance's ISwipeCallBack methods.
            new Zalrevel.NeoBeat.Forms.Util.SwipeGesture.MicroSwipeOrTapListener(stackLayout, App.DisplayScreenWidth)
                .MicroSwipeOrTapHasHappened += ToggleButton;
            new SwipeListener(stackLayout, this, App.DisplayScreenWidth);
            Content = stackLayout;
        }

        /// <summary>
        /// Idle goes to StartActivity(true), running goes to StopActivity; the optional EventArgs
        /// lets EndSession call it with nulls.
        /// </summary>
        protected virtual void ToggleButton(object sender, EventArgs e = null)
        {
            if (!ActivityStart.HasValue)
            {
                StartActivity(true);
            }
            else
            {
                StopActivity();
            }
        }

        /// <summary>
        /// ActivityStarted is raised last, so the panel's handler sees this button already running
        /// when it stops the partner.
        /// </summary>
        protected virtual void StartActivity(bool starting)
        {
            ActivityStart = DateTime.UtcNow;
            _imageFrame.BackgroundColor = StyleGuide.CallToAction;
            StartPulseAnimation();
            ActivityStarted?.Invoke(this,starting);
        }

        /// <summary>
        /// Reports only if running, e.g. started 10:00:00 and stopped 10:01:30 gives Start
        /// 10:00:00, Stop 10:01:30, Deleted false; the visual reset happens either way.
        /// </summary>
        public virtual void StopActivity()
        {
            if (ActivityStart.HasValue)
            {
                InvokeNewActivityRegistered(this, new TappedActivity
                {
                    Type = ActivityType,
                    Start = ActivityStart.Value, 
                    Stop = DateTime.UtcNow
                });
            }
            // Cleared only after the event, so handlers still see the button as running while they
            // handle it.
            ActivityStart = null;
            CancelAnimation();
            _imageFrame.BackgroundColor = InactiveBackgroundColor;
        }

        public bool ActivityHaveStarted()
        {
            return ActivityStart.HasValue;
        }

        /// <summary>
        /// CancelAnimation sets the flag to true, so it must be reset to false afterwards or the
        /// new loop would end after its first fade in.
        /// </summary>
        private void StartPulseAnimation()
        {
            CancelAnimation();
            _pulseFrame.Scale = 1.2;
            _cancelClicked = false;
            StartFadeIn();
        }

        private void StartFadeIn()
        {
            // 600 ms fade in at 16 ms per frame; on completion it chains the fade out unless
            // cancelled, giving a 1.2 s loop that runs until CancelAnimation.
            _fadeInAnim.Commit(this, _fadeInAnimationName, 16, 600, Easing.SinIn,
                (length, result) =>
                {
                    if (_cancelClicked)
                    {
                        _pulseFrame.Opacity = 0;
                    }
                    else
                    {
                        StartFadeOut();
                    }
                });
        }

        private void StartFadeOut() {
            _fadeOutAnim.Commit(this, _fadeOutAnimationName, 16, 600, Easing.SinOut,
                (length, result) =>
                {
                    if (!_cancelClicked)
                    {
                        StartFadeIn();
                    }
                    else
                    {
                        _pulseFrame.Opacity = 0;
                    }
                });
        }

        /// <summary>
        /// Sets the flag before aborting so any completion callback that runs afterwards hides the
        /// pulse instead of chaining another fade.
        /// </summary>
        protected void CancelAnimation()
        {
            _cancelClicked = true;
            this.AbortAnimation(_fadeInAnimationName);
            this.AbortAnimation(_fadeOutAnimationName);
            _pulseFrame.Scale = 1;
            _pulseFrame.Opacity = 0;
            _imageFrame.HasShadow = true;
        }

        /// <summary>
        /// Goes through the virtual ToggleButton so a running activity is reported the same way a
        /// tap would do it, then forces the idle colour.
        /// </summary>
        internal virtual void EndSession()
        {
            if (ActivityStart.HasValue)
            {
                ToggleButton(null,null);
            }
            _imageFrame.BackgroundColor = InactiveBackgroundColor;
        }

        /// <summary>
        /// UndoCurrentActivity reports the Deleted activity and clears ActivityStart first; the
        /// animation then slides the image left by its own width, fades it out, waits, and brings
        /// it back, about 950 ms in total.
        /// </summary>
        async void ISwipeCallBack.onLeftSwipe(View view)
        {
            if (CanUndo())
            {
                UndoCurrentActivity();

                _deleteFrame.IsVisible = true;
                await _imageFrame.TranslateTo(_imageFrame.Width * -1, 0, 250);
                await _imageFrame.FadeTo(0, 250);
                await System.Threading.Tasks.Task.Delay(200);
                // A tap during the animation has started the activity again; it keeps its look.
                if (!ActivityStart.HasValue)
                {
                    CancelAnimation();
                    _imageFrame.BackgroundColor = InactiveBackgroundColor;
                }
                // Reset while the image is invisible, so it reappears in place when fading back
                // in.
                _imageFrame.TranslationX = 0;
                await _imageFrame.FadeTo(1, 250);
                _deleteFrame.IsVisible = false;
            }
        }

        /// <summary>
        /// Only a running activity can be undone; subclasses may change this rule.
        /// </summary>
        protected virtual bool CanUndo()
        {
            return ActivityStart != null;
        }

        /// <summary>
        /// ActivityStart.Value throws when idle, so this is called only after CanUndo; the pulse
        /// and colour are reset later in onLeftSwipe.
        /// </summary>
        protected virtual void UndoCurrentActivity()
        {
            InvokeNewActivityRegistered(this, new TappedActivity
            {
                Type = ActivityType,
                Start = ActivityStart.Value,
                Stop = DateTime.UtcNow,
                Deleted = true
            });
            ActivityStart = null;
        }

        /// <summary>
        /// Right, top, bottom and empty swipes are ignored.
        /// </summary>
        public void onRightSwipe(View view)
        {
        }

        public void onTopSwipe(View view)
        {
        }

        public void onBottomSwipe(View view)
        {
        }

        public void onNothingSwiped(View view)
        {
        }

        /// <summary>
        /// Hook called by the panel's Start; subclasses override it to react to a new session.
        /// </summary>
        public virtual void StartSession()
        {
        }
    }
}
