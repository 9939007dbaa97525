/*
 * A tappable activity tile that records a UTC timestamp on each tap or micro swipe, reports it
 * through NewTimeStampActivityRegistered, and lets that timestamp be withdrawn by a left swipe
 * within five seconds. Three frames share one grid cell: the delete frame underneath, the visible
 * button, and a flash overlay on top. A tap briefly flashes the overlay, and a valid left swipe
 * slides the button away to show the delete frame. _lastTimeStamp links the two paths: a tap sets
 * it and an undo clears it, so only the latest tap can be withdrawn, and only once.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Liveborn.Debrief;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util.SwipeGesture;
using Zalrevel.NeoBeat.Forms.Views;


namespace Liveborn.Tabs.SessionRegistration
{
    public class ActivityTimeStampButton : ContentView, ISwipeCallBack
    {
        /// <summary>
        /// Raised for new registrations and for withdrawals; a withdrawal repeats the original
        /// Registered time with Deleted set to true, so subscribers can match it to the earlier
        /// entry.
        /// </summary>
        public event EventHandler<TimeStampActivity> NewTimeStampActivityRegistered;

        /// <summary>
        /// Null before the first tap and after an undo; onLeftSwipe does nothing while it is null.
        /// </summary>
        private DateTime? _lastTimeStamp;
        private readonly ActivityType _activityType;
        private readonly Frame _buttonFrame;
        private readonly Frame _deleteFrame;
        private readonly Frame _pushedFrame;

        public class TimeStampActivity
        {
            public ActivityType ActivityType;
            public DateTime Registered;
            /// <summary>
            /// False for a new registration and true only on the withdrawal sent by onLeftSwipe.
            /// </summary>
            public bool Deleted;
        }

        public ActivityTimeStampButton(ActivityType activityType)
        {
            _activityType = activityType;

            StackLayout stackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            View icon = ActivityDefinitions.GetIcon(activityType);
            // Phones get a 4 unit left margin for the icon, other devices 20.
            icon.Margin = new Thickness(App.IsPhone ? 4 : 20, 0, 0, 0);
            icon.HorizontalOptions = LayoutOptions.Start;

            stackLayout.Children.Add(icon);

            NeoLabel label = new NeoLabel(App.IsPhone)
            {
                Text = ActivityDefinitions.GetActivityTypeName(activityType),
                FontAttributes = Device.Idiom == TargetIdiom.Phone ? FontAttributes.None : FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = Device.GetNamedSize((Device.Idiom == TargetIdiom.Phone ? NamedSize.Micro : NamedSize.Default), typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            stackLayout.Children.Add(label);

            _buttonFrame = new Frame
            {
                Visual = VisualMarker.Material,
                HasShadow = true,
                Content = stackLayout
            };

            _buttonFrame.HeightRequest = ActivityDefinitions.LargestIconSize;
            if(Device.Idiom != TargetIdiom.Phone) { _buttonFrame.Padding = new Thickness(0, 20); }

            // The handler uses _pushedFrame, which is assigned further down; this works because
            // the handler runs only after the constructor has finished.
            var listener = new MicroSwipeOrTapListener(_buttonFrame, App.DisplayScreenWidth);
            listener.MicroSwipeOrTapHasHappened += async (sender, args) => {
                // Stored before the event is raised, so the event payload and a later undo refer
                // to the same instant.
                _lastTimeStamp = DateTime.UtcNow;

                NewTimeStampActivityRegistered?.Invoke(this, new TimeStampActivity
                {
                    ActivityType = activityType,
                    Registered = _lastTimeStamp.Value
                });

                // The overlay fades in to 0.8 over 50 ms and back to 0 over 350 ms, and is hidden
                // again so it does not cover the button.
                _pushedFrame.Opacity = 0;
                _pushedFrame.IsVisible = true;
                await _pushedFrame.FadeTo(0.8, 50);

                // Only ClampCord taps turn the button grey; EndSession or an undo sets it back to
                // white.
                if (_activityType == ActivityType.ClampCord)
                {
                    _buttonFrame.BackgroundColor = StyleGuide.GreyBackgroundAfterClampCord;
                }

                await _pushedFrame.FadeTo(0, 350);
                _pushedFrame.IsVisible = false;
            };

            // Swipes on the button are routed to the ISwipeCallBack methods below, and only
            // onLeftSwipe acts on them.
            var swipeListener = new SwipeListener(_buttonFrame, this, App.DisplayScreenWidth);

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });

            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Star,
            });

            Label deleteLabel = new Label();
            deleteLabel.FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Small : NamedSize.Large, typeof(Label)) * 2;
            deleteLabel.VerticalOptions = LayoutOptions.Center;
            deleteLabel.HorizontalOptions = LayoutOptions.Center;
            deleteLabel.FontFamily = Zalrevel.NeoBeat.Forms.Icon.Clear.FontName;
            deleteLabel.VerticalTextAlignment = TextAlignment.Center;
            deleteLabel.Text = Zalrevel.NeoBeat.Forms.Icon.Clear.Symbol.ToString();
            deleteLabel.TextColor = Color.White;

            _deleteFrame = new Frame
            {
                Content = deleteLabel,
                Margin = 0,
                BackgroundColor = StyleGuide.DeletedColor,
                HasShadow = false,
                IsVisible = false
            };

            if(Device.Idiom != TargetIdiom.Phone) { _deleteFrame.Padding = new Thickness(0, 20); }

            _pushedFrame = new Frame
            {
                Content = new Label() { Text = " " },
                Margin = 0,
                BackgroundColor = StyleGuide.CallToAction,
                HasShadow = false,
                IsVisible = false
            };

            if (Device.Idiom != TargetIdiom.Phone) { _pushedFrame.Padding = new Thickness(0, 20); }

            // Later children in the same cell are drawn on top, so this order stacks overlay over
            // button over delete frame.
            grid.Children.Add(_deleteFrame, 0, 0);
            grid.Children.Add(_buttonFrame, 0, 0);
            grid.Children.Add(_pushedFrame, 0, 0);

            Content = grid;
        }

        internal void EndSession()
        {
            // The colour change is posted to the main thread, so EndSession can be called from a
            // thread that is not the UI thread.
            Device.BeginInvokeOnMainThread(() => _buttonFrame.BackgroundColor = Color.White);
        }

        public async void onLeftSwipe(View view)
        {
            if (_lastTimeStamp.HasValue)
            {
                var now = DateTime.UtcNow;
                var stamp = _lastTimeStamp.Value;
                var timeDif = now.Subtract(stamp);
                // Undo window is five seconds: a tap at 10:00:00 swiped at 10:00:04.9 is
                // withdrawn, while a swipe at 10:00:06 is ignored.
                if (timeDif.TotalSeconds <= 5)
                {
                    NewTimeStampActivityRegistered?.Invoke(this, new TimeStampActivity
                    {
                        ActivityType = _activityType,
                        Registered = _lastTimeStamp.Value,
                        Deleted = true
                    });

                    // Cleared before the animation starts, so a second swipe during the animation
                    // cannot send a second deletion.
                    _lastTimeStamp = null;
                    _deleteFrame.IsVisible = true;
                    // Slides the button left by its own width and fades it out to show the delete
                    // frame, pauses, then resets it to white in place and fades it back in.
                    await view.TranslateTo(view.Width * -1, 0, 250);
                    await view.FadeTo(0, 250);

                    await Task.Delay(200);

                    view.BackgroundColor = Color.White;
                    view.TranslationX = 0;
                    await view.FadeTo(1, 250);

                    _deleteFrame.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Gestures other than the left swipe are ignored.
        /// </summary>
        public void onRightSwipe(View view)
        {
            //nothing;
        }

        public void onTopSwipe(View view)
        {
            //nothing;
        }

        public void onBottomSwipe(View view)
        {
            //nothing;
        }

        public void onNothingSwiped(View view)
        {
            //nothing;
        }
        public void StartSession()
        {
            //nothing
        }
    }
}
