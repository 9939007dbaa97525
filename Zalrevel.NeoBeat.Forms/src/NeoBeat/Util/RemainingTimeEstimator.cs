/*
 * Estimates remaining time and a smoothed progress value for a long-running process, from the
 * fractional progress reported through UpdateRealProgress. A 50 ms timer starts in the
 * constructor. It advances SmoothProgress, recalculates EstimatedMilliSecondsUntilFinished once
 * enough progress exists, and stops when progress reaches 1.0 or ProcessCancelled is set. Speed is
 * total progress divided by total time since construction, so the estimate assumes a steady
 * average rate. The part counter and its display string are set by the caller and take no part in
 * the estimate.
 */
using System;
using Zalrevel.BLE;
using NeoBeat.Util;
using Xamarin.Forms;

namespace NeoBeat.Util
{
    public class RemainingTimeEstimator : FormsNotifyPropertyChanged
    {
        private static readonly int EstimateUpdateFrequencyMilliSeconds = 50;
        private static readonly int MilliSecondsToWaitUntilEstimating = 8000;
        private readonly string _cancellingText;
        private readonly string _remainingTimeText;

        public int TotalNumberOfParts { get; set; }

        private readonly DateTime _start;
        private double _lastActualSpeed;
        private double _currentActualProgress;
        public bool ProcessCancelled = false;

        private int _estimatedMilliSecondsUntilFinished = 0;

        public int EstimatedMilliSecondsUntilFinished
        {
            get { return _estimatedMilliSecondsUntilFinished; }
            set
            {
                _estimatedMilliSecondsUntilFinished = value;
                NotifyPropertyChanged(nameof(EstimatedMilliSecondsUntilFinished));
                NotifyPropertyChanged(nameof(EstimatedTimeRemainingFormatted));
            }
        }

        /// <summary>
        /// Puts the estimate as mm:ss into the caller's format string, or returns the cancelling
        /// text. Example: 125400 ms gives 125 s, which shows as 02:05.
        /// </summary>
        public string EstimatedTimeRemainingFormatted
        {
            get
            {
                if (ProcessCancelled)
                {
                    return _cancellingText;
                }
                int time = EstimatedMilliSecondsUntilFinished / 1000;
                int minutes = time / 60;
                int seconds = time % 60;
                string mmSs = $"{minutes:00}:{seconds:00}";
                return string.Format(_remainingTimeText, mmSs);
            }
        }

        private double _smoothProgress;

        public double SmoothProgress
        {
            get { return _smoothProgress; }
        }

        /// <summary>
        /// Shows part progress such as 2/5. Only the CurrentlyDownloadedParts setter raises change
        /// for it; setting TotalNumberOfParts does not.
        /// </summary>
        public string PartIndexString => _currentlyDownloadedParts.ToString() + "/" + TotalNumberOfParts.ToString();

        private int _currentlyDownloadedParts;

        public int CurrentlyDownloadedParts
        {
            get { return _currentlyDownloadedParts; }
            set
            {
                _currentlyDownloadedParts = value;
                NotifyPropertyChanged(nameof(CurrentlyDownloadedParts));
                NotifyPropertyChanged(nameof(PartIndexString));
            }
        }

        /// <summary>
        /// numberOfParts only seeds the part total. showSmoothProgress chooses between an
        /// extrapolated value and one that mirrors real progress.
        /// </summary>
        public RemainingTimeEstimator(string cancellingText, string remainingTimeText, int numberOfParts = 1, bool showSmoothProgress = false)
        {
            _cancellingText = cancellingText;
            _remainingTimeText = remainingTimeText;
            TotalNumberOfParts = numberOfParts;
            _start = DateTime.UtcNow;
            _currentActualProgress = 0.0;

            Device.StartTimer(TimeSpan.FromMilliseconds(EstimateUpdateFrequencyMilliSeconds),
                () =>
                {
                    if (ProcessCancelled)
                    {
                        EstimatedMilliSecondsUntilFinished = 0;
                        return false;
                    }

                    // Extrapolates one tick at the last speed: at 0.0001 per ms that is 0.005
                    // every 50 ms. A step that would land 0.2 or more ahead of real progress is
                    // skipped. The value snaps back to real progress when it falls behind it or
                    // passes 1.0.
                    if (showSmoothProgress)
                    {
                        double progressIncrement = _lastActualSpeed *
                                                   EstimateUpdateFrequencyMilliSeconds;
                        double nextSmoothProgress = _smoothProgress + progressIncrement;
                        if (nextSmoothProgress < _currentActualProgress + 0.2)
                        {
                            _smoothProgress += progressIncrement;
                            if (_smoothProgress < _currentActualProgress || _smoothProgress > 1.0)
                            {
                                _smoothProgress = _currentActualProgress;
                            }
                            NotifyPropertyChanged(nameof(SmoothProgress));
                        }
                    }
                    else
                    {
                        _smoothProgress = _currentActualProgress;
                        NotifyPropertyChanged(nameof(SmoothProgress));
                    }

                    // Waits for a usable average: more than 40% done, or more than 3% done after 8
                    // seconds. Either test needs progress above zero, so the division below is not
                    // reached while speed is still zero.
                    bool writtenEnough = _currentActualProgress > 0.4 ||
                                         (DateTime.UtcNow.Subtract(_start)
                                              .TotalMilliseconds >
                                          MilliSecondsToWaitUntilEstimating &&
                                          _currentActualProgress > 0.03);
                    if (writtenEnough)
                    {
                        // Remaining fraction over speed. Example: 0.5 done after 10000 ms gives
                        // 0.00005 per ms, and 0.5 / 0.00005 = 10000 ms left.
                        EstimatedMilliSecondsUntilFinished =
                            (int) ((1.0 - _currentActualProgress) /
                                   _lastActualSpeed);
                    }

                    // Returning false ends the timer. Cancellation above ends it the same way and
                    // also leaves a zero estimate.
                    if (_currentActualProgress >= 1.0)
                    {
                        EstimatedMilliSecondsUntilFinished = 0;
                        return false;
                    }
                    return true;
                });
        }

        /// <summary>
        /// Stores the average speed since construction, not the rate since the previous call,
        /// together with the progress fraction the timer reads. A value of 1.0 means finished.
        /// </summary>
        public void UpdateRealProgress(double currentProgress)
        {
            DateTime now = DateTime.UtcNow;
            double millisecondsSinceStart = now.Subtract(_start).TotalMilliseconds;
            _lastActualSpeed = currentProgress / millisecondsSinceStart;
            _currentActualProgress = currentProgress;
            Log.Debug($"Current actual progress: {currentProgress}",nameof(UpdateRealProgress));
        }
    }
}
