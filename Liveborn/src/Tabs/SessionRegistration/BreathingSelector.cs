/*
 * A three-way breathing assessment selector (NotBreathing, Breathing, Gasping) with a reminder
 * banner. Each option is a BreathingStatus tile whose Active flag colours and pulses an indicator
 * bar under it. A tap on a tile clears the other tiles, keeps the tapped one active, hides the
 * reminder, and forwards the change. Start selects NotBreathing and, if the setting is enabled,
 * schedules a reminder after the configured number of seconds; the reminder clears the selection
 * and pulses a banner around the row. Reset cancels that pending reminder and stops the banner.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using AsyncAwaitBestPractices;

using Liveborn.Debrief;

using Zalrevel.BLE;

using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;
using Liveborn.Localization;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;


namespace Liveborn.Tabs.SessionRegistration
{
    public class BreathingSelector : ContentView
    {
        /// <summary>
        /// Computed once when the type is first used and used as the grid margin.
        /// </summary>
        private static double _spacing = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) * App.ScreenWidth / 1500;

        public event EventHandler<BreathingStatusChange> BreathingStatusChanged;
        /// <summary>
        /// Holds exactly one tile for each of the three breathing types; Start uses it to pick the
        /// default and ClearSelectedBreathStatus uses it to deactivate every tile.
        /// </summary>
        private readonly Dictionary<ActivityType, BreathingStatus> _breathingStatuses;
        private readonly RelativeLayout _reminderBorderWithText;
        /// <summary>
        /// Keeps the reminder pulse loop running; a tap handler or Reset sets it to false to stop
        /// the loop.
        /// </summary>
        private bool _animationIsRunning;
        /// <summary>
        /// Null until Start runs with the reminder enabled; Reset uses a null-conditional cancel,
        /// so it also works before Start.
        /// </summary>
        private CancellationTokenSource _reminderCancellationTokenSource;

        public BreathingSelector()
        {
            Grid table = new Grid
            {
                Margin = new Thickness(_spacing),
                ColumnSpacing = App.ScreenWidth / 160,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var frameColor = StyleGuideBase.LightGrayText;
            _reminderBorderWithText = new RelativeLayout { IsVisible = false };
            _reminderBorderWithText.BackgroundColor = frameColor;

            var fontHeight = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) * 1.2f;
            Label reminderLabel = new Label
            { 
                Text = AppResources.BreathingAssessmentPopupText,
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = fontHeight,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start, 

            };

            var reminderBorder = new Frame
            {
                BackgroundColor = frameColor,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                CornerRadius = 0,
                Padding = new Thickness(1),
                Content = reminderLabel
            };

            var reminderBorderWidth = 15;
            // The pointer reaches 15 + 8 = 23 units beyond the parent on each side.
            var reminderBorderAndPadding = reminderBorderWidth + 8;
            var reminderPointer = new Frame
            {
                BackgroundColor = frameColor,
                HasShadow = false,
                CornerRadius = 0,
                Padding = new Thickness(0, 0, 0, 0),
                Content = new BoxView
                {
                    Margin = reminderBorderWidth,
                    Color = frameColor
                }
            };

            // Placed at (-23, -23), 46 units wider than the parent and 2.1 name heights plus 46
            // tall, so its edges stand out around the row of tiles.
            _reminderBorderWithText.Children.Add(reminderPointer,
                xConstraint: Constraint.Constant(reminderBorderAndPadding * -1),
                yConstraint: Constraint.Constant(reminderBorderAndPadding * -1),
                widthConstraint: Constraint.RelativeToParent((parent) => parent.Width + reminderBorderAndPadding * 2),
                heightConstraint: Constraint.Constant(BreathingStatus.NameHeightRequest * 2.1 + reminderBorderAndPadding * 2)
                );

            // Shifted up by 1.5 font heights, so the reminder text sits above the tiles.
            _reminderBorderWithText.Children.Add(reminderBorder,
                xConstraint: Constraint.Constant(reminderBorderAndPadding * -1),
                yConstraint: Constraint.Constant(fontHeight * -1.5),
                widthConstraint: Constraint.RelativeToParent((v) => v.Width + reminderBorderAndPadding * 2)
                );

            // Added before the tiles, so the tiles in the same row are drawn on top of the banner.
            table.Children.Add(_reminderBorderWithText, 0, 0);
            Grid.SetColumnSpan(_reminderBorderWithText, 3);

            var i = 0;

            _breathingStatuses = new Dictionary<ActivityType, BreathingStatus>();

            // Array order sets the columns: NotBreathing in 0, Breathing in 1 and Gasping in 2.
            foreach (var value in new[] { ActivityType.NotBreathing, ActivityType.Breathing, ActivityType.Gasping })
            {
                var status = new BreathingStatus(value);
                _breathingStatuses[value] = status;
                status.BreathingStatusChanged += (sender, e) =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // This also deactivates the tapped tile, which set itself active in its
                        // own handler, so it has to be reactivated afterwards.
                        ClearSelectedBreathStatus();

                        //the clicked should always be activated as the user just selected it. A backend event may come and update the
                        //selection later to something else, but at that point the "pulsing"-animation stops
                        status.Active = true;

                        _animationIsRunning = false;
                        _reminderBorderWithText.IsVisible = false;


                        // Forwards the tile as sender instead of this selector.
                        BreathingStatusChanged?.Invoke(sender, e);
                    });
                };
                table.Children.Add(status, i, 0);

                i++;
            }

            // Leaves all tiles inactive and the banner hidden until Start is called; no reminder
            // is pending yet.
            Reset();
            
            Content = table;
        }

        public void Reset()
        {
            ClearSelectedBreathStatus();
            _animationIsRunning = false;
            _reminderBorderWithText.IsVisible = false;
            // Cancelling makes the pending delay's continuation see IsCanceled and return without
            // showing the reminder.
            _reminderCancellationTokenSource?.Cancel();
        }


        public void Start()
        {
            // NotBreathing is the default selection when a session starts.
            _breathingStatuses[ActivityType.NotBreathing].Active = true;

            if (App.Settings.BreathingAssessmentReminderEnabled)
            {
                _reminderCancellationTokenSource = new CancellationTokenSource();

                // The setting is in seconds and Task.Delay takes milliseconds; for example, 30
                // becomes 30000.
                var duration = App.Settings.BreathingAssessmentDurationSeconds * 1000;
                // The continuation may run off the UI thread, so its UI work is posted to the main
                // thread.
                Task.Delay(duration, _reminderCancellationTokenSource.Token)
                    .ContinueWith(task =>
                    {
                        if (task.IsCanceled)
                        {
                            return;
                        }

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Once the reminder is due, the default NotBreathing selection is
                            // cleared, so no tile looks chosen until the user taps one.
                            ClearSelectedBreathStatus();
                            _reminderBorderWithText.IsVisible = true;

                            StartReminderAnimation();
                        });
                    });
            }
        }

        private void ClearSelectedBreathStatus()
        {
            foreach (var breathingStatus in _breathingStatuses.Values)
            {
                breathingStatus.Active = false;
            }
        }

        /// <summary>
        /// The flag keeps a second loop from starting. Each pass fades to 0.3 and then 0.6 over one
        /// second each, and the 300 ms fade to the same 0.6 acts as a pause. The flag is checked
        /// after each step, so the loop stops within one step once it is cleared. Animation
        /// exceptions are logged and the loop carries on.
        /// </summary>
        private async void StartReminderAnimation()
        {
            if (_animationIsRunning)
            {
                return;
            }

            _animationIsRunning = true;

            while (_animationIsRunning)
            {
                try
                {
                    await _reminderBorderWithText.FadeTo(0.3, 1000);
                    if (!_animationIsRunning) { break; }
                    await _reminderBorderWithText.FadeTo(0.6, 1000);
                    if (!_animationIsRunning) { break; }
                    await _reminderBorderWithText.FadeTo(0.6, 300);
                    if (!_animationIsRunning) { break; }
                }
                catch (Exception e)
                {
                    Log.Error("Reminder frame animation failed", e, "BSE01");
                }
            }
        }


        /// <summary>
        /// Event payload that carries the newly selected breathing type.
        /// </summary>
        public class BreathingStatusChange
        {
            public ActivityType NewType;
        }


        /// <summary>
        /// One selectable option: the type name in a coloured frame with an indicator bar
        /// underneath that pulses while Active is true.
        /// </summary>
        private class BreathingStatus : ContentView
        {
            private readonly BoxView _activeIndicator;
            private readonly Color _foregroundColor;
            private bool _animationIsRunning;

            public event EventHandler<BreathingStatusChange> BreathingStatusChanged;
            private bool _active;

            /// <summary>
            /// Micro on phones and Medium on other devices; NameHeightRequest is 2.3 times this and
            /// is also used by the outer class to size the banner pointer.
            /// </summary>
            private static readonly double FontSize = Device.GetNamedSize((Device.Idiom == TargetIdiom.Phone ? NamedSize.Micro : NamedSize.Medium), typeof(Label));
            public static readonly double NameHeightRequest = FontSize * 2.3;

            public bool Active
            {
                get { return _active; }
                set
                {
                    // Every assignment, even one that sets the same value again, stops the current
                    // pulse, recolours the bar and starts a new pulse when the value is true.
                    _active = value;

                    _animationIsRunning = false;

                    _activeIndicator.CancelAnimations();

                    // The colour is posted to the main thread, so it may change after the setter
                    // has returned.
                    Device.BeginInvokeOnMainThread(() => _activeIndicator.BackgroundColor = value ? _foregroundColor : Color.Transparent);

                    if (value)
                    {
                        // Not awaited; the pulse runs on its own while the setter returns.
                        StartActiveAnimationAsync().SafeFireAndForget();
                    }
                }
            }

            private async Task StartActiveAnimationAsync()
            {
                if (_animationIsRunning)
                {
                    return;
                }

                _animationIsRunning = true;

                // Pulses the bar from 1 down to 0.1 and back over one second each, with a 300 ms
                // near-static fade to 0.99 as a pause; each step is followed by a check for a stop
                // request from the setter.
                while (Active)
                {
                    try
                    {
                        await _activeIndicator.FadeTo(0.1, 1000);
                        if (!_animationIsRunning) { return; }
                        await _activeIndicator.FadeTo(1, 1000);
                        if (!_animationIsRunning) { return; }
                        await _activeIndicator.FadeTo(0.99, 300);
                        if (!_animationIsRunning) { return; }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Breathing status animation failed", e, "BSA01");
                    }
                }

                // Reached when Active has become false between steps, leaving the flag cleared for
                // the next start.
                _animationIsRunning = false;
            }
            public BreathingStatus(ActivityType activityType)
            {
                _foregroundColor = StyleGuide.GetForeGround(activityType);
                var backGround = StyleGuide.GetBackGround(activityType);

                var stackLayout = new StackLayout()
                {
                    Spacing = App.ScreenWidth / 320
                };


                var nameLabel = new Label
                {
                    Text = ActivityDefinitions.GetActivityTypeName(activityType),
                    TextColor = _foregroundColor,
                    HorizontalTextAlignment = TextAlignment.Center,

                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontSize = FontSize,
                    HeightRequest = NameHeightRequest
                };

                var breathingFrame = new Frame
                {
                    Content = nameLabel,
                    BackgroundColor = backGround,
                    HasShadow = false,
                    CornerRadius = 0
                };
                if (Device.Idiom == TargetIdiom.Phone) { breathingFrame.Padding = new Thickness(2, 8); }

                // The bar is 1/80 of the screen width high and stays transparent while the tile is
                // inactive.
                _activeIndicator = new BoxView
                {
                    HeightRequest = App.ScreenWidth / 80
                };

                // Attached to the whole stack, so a tap on either the name frame or the bar
                // selects the tile.
                var listener = new MicroSwipeOrTapListener(stackLayout, App.DisplayScreenWidth);
                listener.MicroSwipeOrTapHasHappened += (sender, e) =>
                {
                    //if the box is tapped, but not if it is swiped
                    Active = true;
                    BreathingStatusChanged?.Invoke(this, new BreathingStatusChange
                    {
                        NewType = activityType
                    });
                };

                stackLayout.Children.Add(breathingFrame);
                stackLayout.Children.Add(_activeIndicator);

                Content = stackLayout;
            }
        }
    }
}
