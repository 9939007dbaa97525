/*
 * Turns a pan on one view into a single swipe callback. The constructor adds its own
 * PanGestureRecognizer to the view; Running updates store the pan's totals, and on Completed the
 * last stored totals pick one of five callbacks before being reset.
 */
using System;
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Util.SwipeGesture
{
    /// <summary>
    /// Reports a finished pan on the view to the callback by its main direction; a pan shorter than
    /// a twentieth of the screen width counts as no swipe.
    /// </summary>
    public class SwipeListener
    {
        private readonly View _view;
        private readonly ISwipeCallBack _swipeCallBack;
        private readonly double _minimumSwipeLength;
        private double _translatedX;
        private double _translatedY;

        public SwipeListener(View view, ISwipeCallBack swipeCallBack, double screenWidth)
        {
            _view = view;
            _swipeCallBack = swipeCallBack;
            // Example: a screen 400 wide gives 20, so a pan must move more than 20 along its
            // larger axis to count.
            _minimumSwipeLength = screenWidth / 20;

            var panGestureRecognizer = new PanGestureRecognizer();
            panGestureRecognizer.PanUpdated += OnPanUpdated;
            view.GestureRecognizers.Add(panGestureRecognizer);
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Running:
                    _translatedX = e.TotalX;
                    _translatedY = e.TotalY;
                    break;
                case GestureStatus.Completed:
                    // Uses the totals from the last Running update, not the Completed event's own;
                    // a pan of exactly the minimum is still no swipe.
                    if (Math.Max(Math.Abs(_translatedX), Math.Abs(_translatedY)) <= _minimumSwipeLength)
                    {
                        _swipeCallBack.onNothingSwiped(_view);
                    }
                    else if (Math.Abs(_translatedX) >= Math.Abs(_translatedY))
                    {
                        // A tie between the axes goes horizontal, since >= above picks X; negative
                        // X is leftward.
                        if (_translatedX < 0)
                        {
                            _swipeCallBack.onLeftSwipe(_view);
                        }
                        else
                        {
                            _swipeCallBack.onRightSwipe(_view);
                        }
                    }
                    else if (_translatedY < 0)
                    {
                        // Negative Y is upward, as screen Y grows downward.
                        _swipeCallBack.onTopSwipe(_view);
                    }
                    else
                    {
                        _swipeCallBack.onBottomSwipe(_view);
                    }
                    // Reset so a pan with no Running update is reported as nothing swiped;
                    // Canceled pans skip this until the next Running update.
                    _translatedX = 0;
                    _translatedY = 0;
                    break;
            }
        }
    }
}
