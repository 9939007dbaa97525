/*
 * Raises one event for either a tap on a view or a very short pan, the pan being detected only on
 * Android. A pan counts when its largest axis travel is at most a twentieth of the given screen
 * width.
 */
using System;
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Util.SwipeGesture
{
    public class MicroSwipeOrTapListener
    {
        public event EventHandler MicroSwipeOrTapHasHappened;

        private readonly double _microSwipeMaxLength;

        /// <summary>
        /// A 400-unit screen width gives a threshold of 20. Only Android gets the pan recognizer;
        /// every platform gets the tap recognizer.
        /// </summary>
        public MicroSwipeOrTapListener(View view, double screenWidth)
        {
            _microSwipeMaxLength = screenWidth/20;

            if (Device.RuntimePlatform == Device.Android)
            {
                var panAndroidGestureRec = new PanGestureRecognizer();
                panAndroidGestureRec.PanUpdated += OnPanUpdated;
                view.GestureRecognizers.Add(panAndroidGestureRec);
            }

            var tapGestureRec = new TapGestureRecognizer();
            tapGestureRec.Tapped += OnTapped;
            view.GestureRecognizers.Add(tapGestureRec);
        }

        private void OnTapped(object sender, EventArgs e)
        {
            // Passes on the tap recognizer's sender, while the pan path passes this listener as
            // sender.
            MicroSwipeOrTapHasHappened?.Invoke(sender, e);
        }

        private double _translatedX;
        private double _translatedY;

        void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType) {
                case GestureStatus.Started:
                    // A pan without Running updates is checked with no travel, not the last pan's.
                    _translatedX = 0;
                    _translatedY = 0;
                    break;
                case GestureStatus.Running:
                    // TotalX and TotalY are measured from where the pan started, so the latest
                    // Running update holds the whole travel.
                    _translatedX = e.TotalX;
                    _translatedY = e.TotalY;
                    break;
                case GestureStatus.Completed:
                    // Travel of (12, -18) against a threshold of 20 has a maximum of 18, so the
                    // event fires; (25, 3) does not.
                    if (Math.Max(Math.Abs(_translatedX), Math.Abs(_translatedY)) <= _microSwipeMaxLength)
                    {
                        MicroSwipeOrTapHasHappened?.Invoke(this, e);
                    }

                    break;
                case GestureStatus.Canceled:
                    break;
                default:
                    // Any status other than the four handled ones throws.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
