/*
 * Builds a zoomable, pannable Gantt chart of one session, with a clipped column of row titles on
 * the left and the chart on the right. GroupActivities turns the session's activities into one
 * titled row per display title, and GetGanttGrid lays those rows out over a timeline and an
 * optional heart-rate plot. A pinch rebuilds the chart grid at a new width, and a pan shifts it
 * sideways within bounds. Row titles wait until every activity row has reported its height through
 * Grid_SizeChanged, so AddRowLabelsAsync can give each label the same height as its chart row.
 * Comment changes from activity rows are forwarded through CommentChanged.
 */
using Zalrevel.NeoBeat.Forms.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Liveborn.Views;
using Xamarin.Forms;
using AsyncAwaitBestPractices;
using Zalrevel.NeoBeat;
using Liveborn.Debrief;
using Liveborn.Localization;
using Liveborn.Models;
using Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView;
using Liveborn.Tabs.SessionHistory.SessionViewer.HeartRates;
namespace Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView
{
    public class SessionGanttChart : ContentView
    {
        /// <summary>
        /// Pinch scale accumulated as an offset from 1 while a pinch runs, so _currentScale + 1 is
        /// the overall factor; reset to 0 when the pinch completes.
        /// </summary>
        private double _currentScale;
        /// <summary>
        /// Horizontal translation of the chart after the last pan or zoom; a running pan adds its
        /// TotalX to this base.
        /// </summary>
        private double _x;

        private readonly ResizableAbsoluteLayout _zoomableLayout;
        private readonly Grid _titleGrid;
        private readonly Session _session;

        /// <summary>
        /// Measured height of each activity row, keyed by row title; only the first height reported
        /// per title is kept.
        /// </summary>
        private readonly Dictionary<string, double> _rowHeights = new Dictionary<string, double>();
        /// <summary>
        /// Completed once _rowHeights holds a height for every grouped row, which releases
        /// AddRowLabelsAsync.
        /// </summary>
        private readonly TaskCompletionSource<bool> _sizeChangedCompletionSource = new TaskCompletionSource<bool>();

        public event EventHandler<ActivityLayoutRegistrationViewModel> CommentChanged;
        public SessionGanttChart(Session session)
        {
            _session = session;

            var masterGrid = new Grid() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, ColumnSpacing = 0 };
            // Titles take 0.2 of the width and the chart takes 0.8.
            masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.2, GridUnitType.Star) });
            masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });

            _titleGrid = new Grid() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0,4, 0, 0) };

            var titleGridWrapper = new AbsoluteLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, IsClippedToBounds = true };
            var grid = GetGanttGrid(session);
            var absLayout = new ResizableAbsoluteLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, IsClippedToBounds = true };
            var zoomAnimation = new ZoomAnimation();
            _zoomableLayout = absLayout;

            var pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += (s, e) =>
            {
                switch (e.Status)
                {
                    case GestureStatus.Started:
                        zoomAnimation.IsVisible = true;
                        break;
                    case GestureStatus.Running:
                        // Each update adds its deviation from 1, and the overlay shows the
                        // resulting overall factor.
                        _currentScale += (e.Scale - 1);
                        zoomAnimation.ZoomScale = _currentScale + 1;
                        break;
                    case GestureStatus.Completed:
                        var gantGridView = _zoomableLayout.Children.First();
                        // The new width is the old width times the pinch factor, clamped between
                        // the viewport width and seven viewports. With a 300 wide viewport, a
                        // factor of 2.5 gives 750, and a factor of 10 is capped at 2100.
                        var ganttGridWidth = Math.Max(gantGridView.Bounds.Width * (_currentScale + 1), _zoomableLayout.Width);
                        ganttGridWidth = Math.Min(ganttGridWidth, _zoomableLayout.Width * 7);
                        // Passed to GetGanttGrid as the timeline's zoom factor; it is below 1 when
                        // zoomed in, e.g. 300 / 750 = 0.4.
                        var zoomScale = _zoomableLayout.Width / ganttGridWidth;
                        // Keeps the point under the screen centre in place. With a 300 viewport,
                        // an old width of 300 and TranslationX 0, the normalized position is -0.5;
                        // at width 750 the new translation is -375 + 150 = -225.
                        var centerOfScreenPosNormalized = ((gantGridView.TranslationX - _zoomableLayout.Width / 2) / gantGridView.Bounds.Width);
                        var newTranslationX = (ganttGridWidth * centerOfScreenPosNormalized) + _zoomableLayout.Width / 2;
                        _currentScale = 0;
                        zoomAnimation.IsVisible = false;
                        // The grid must be re-added before the overlay, because both gesture
                        // handlers take Children.First() as the chart.
                        _zoomableLayout.Children.Remove(zoomAnimation);
                        _zoomableLayout.Children.Remove(grid);
                        grid = GetGanttGrid(session, zoomScale);
                        // No layout flags, so the rectangle is in absolute units: the new width
                        // and the full layout height.
                        _zoomableLayout.Children.Add(grid,
                            new Rectangle(0, 0, ganttGridWidth, _zoomableLayout.Height));
                        // At exactly the viewport width the fresh grid keeps translation 0.
                        if (ganttGridWidth > _zoomableLayout.Width)
                        {
                            grid.TranslationX = newTranslationX;
                        }
                        _x = grid.TranslationX;
                        absLayout.Children.Add(zoomAnimation, new Rectangle(0, 0, 1, 1),
                            AbsoluteLayoutFlags.All);
                        break;
                }
            };

            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += (sender, e) =>
            {
                var content = _zoomableLayout.Children.First();
                switch (e.StatusType)
                {
                    case GestureStatus.Running:
                        // Clamps the translation between 0 and minus the overflow. For content 750
                        // wide in a 300 viewport, it stays within -450 to 0.
                        content.TranslationX = Math.Max(Math.Min(0, _x + e.TotalX), -Math.Abs(content.Width - _zoomableLayout.Width));
                        break;
                    case GestureStatus.Completed:
                        _x = content.TranslationX;
                        break;
                }
            };
           
            // Grid first and overlay on top; the gesture handlers rely on this child order.
            absLayout.Children.Add(grid, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            absLayout.Children.Add(zoomAnimation, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            absLayout.GestureRecognizers.Add(panGesture);
            absLayout.GestureRecognizers.Add(pinchGesture);

            

            bool hasHeartRateChart = session.HeartRates.Any();
            var activityList = GroupActivities(session);
            // The heart-rate title occupies row 0 at the plot's height, which shifts the activity
            // titles down by one.
            if (session.HeartRates.Any())
            {
                _titleGrid.RowDefinitions.Add(new RowDefinition { Height = Plot.PlotHeight });
            }
            foreach (var activity in activityList)
            {
                // One row per grouped activity, followed by rows for the time label and bottom
                // spacing, matching the chart grid's rows.
                _titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            _titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // time Wording
            _titleGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); //Spacing at bottom
            _titleGrid.RowSpacing = 5;
            
            if (session.HeartRates.Any())
            {
                var heartRateLabel = GetRowTitle(AppResources.ViewerHeartRate);
                _titleGrid.Children.Add(heartRateLabel, 0, 0);
            }

            // Not awaited, because the labels cannot be sized until every activity row has been
            // measured.
            AddRowLabelsAsync(hasHeartRateChart ? 1 : 0, activityList).SafeFireAndForget();
            titleGridWrapper.Children.Add(_titleGrid, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            masterGrid.Children.Add(titleGridWrapper, 0, 0);
            masterGrid.Children.Add(absLayout, 1, 0);

            Content = masterGrid;
        }

        private async Task AddRowLabelsAsync(int activityGridOffset, List<ActivityLayoutViewModel> activityList)
        {
            // Resumes only after Grid_SizeChanged has recorded a height for every row.
            await _sizeChangedCompletionSource.Task;

            var i = 0;
            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (var activity in activityList)
                {
                    var label = GetRowTitle(activity.Name);
                    // The lookup is satisfied because the source completes only when every grouped
                    // title has a height, and titles are distinct.
                    label.HeightRequest = _rowHeights[activity.Name];
                    _titleGrid.Children.Add(label, 0, i + activityGridOffset);
                    i++;
                }
                //Add time wording
                var timeLabel = GetRowTitle(AppResources.ViewerTime);
                timeLabel.FontSize = TimeLine.BottomLedgerHeight;
                timeLabel.TextColor = StyleGuide.LightGreyText;
                // The time label's height is computed for its font size, plus 6 when a heart-rate
                // plot is shown.
                var totalSpacing = (float)timeLabel.FontSize;
                if (_session.HeartRates.Any())
                {
                    totalSpacing+= 6;
                }
                var textSizeCalculator = DependencyService.Get<ITextSizeCalculator>();
                timeLabel.HeightRequest =
                    textSizeCalculator.CalculateHeight(AppResources.ViewerTime, totalSpacing);
                _titleGrid.Children.Add(timeLabel, 0, i + activityGridOffset);
            });
        }

        /// <summary>
        /// Builds a fresh chart grid. It is called once in the constructor and again on every
        /// completed pinch, with zoomFactor passed to the timeline.
        /// </summary>
        private Grid GetGanttGrid(Session session, double zoomFactor = 1)
        {
            var ganttChartGrid = new Grid()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Device.BeginInvokeOnMainThread(() =>
            {
                // Left padding is the measured width of the text "2500" at the ledger font size.
                // It is set later on the main thread, after the grid has been returned.
                var topPaddingHeight = DependencyService.Get<ITextSizeCalculator>().CalculateWidth("2500", (float)TimeLine.BottomLedgerHeight);
                ganttChartGrid.Padding = new Thickness(topPaddingHeight, 4, 0, 0);
            });
            ganttChartGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var activityList = GroupActivities(session);

            foreach (var activity in activityList)
            {
                ganttChartGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // Row count is activities, plus one for the heart-rate plot, plus one spacing row, so
            // the last index is the spacer row.
            if (session.HeartRates.Any())
            {
                ganttChartGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            ganttChartGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ganttChartGrid.RowSpacing = 5;

            var activityGridOffset = (session.HeartRates.Any() ? 1 : 0);

            var sessionEndTime = (int)session.Duration.TotalMilliseconds;

            var row = 0;
            foreach (var activity in activityList)
            {
                var line = new BoxView()
                {
                    BackgroundColor = StyleGuide.GanttGraphBackgroundColor,
                    Margin = ActivityLayout.LineMargin,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Fill
                };
                // Background bar per activity row, placed below the heart-rate row when present.
                ganttChartGrid.Children.Add(line, 0, row + activityGridOffset);
                row++;
            }

            //Spacing between the lines and the timeLine
            ganttChartGrid.Children.Add(new Label{Text = " "}, 0, ganttChartGrid.RowDefinitions.Count -1);
            // The timeline spans every row, so its marks run behind the bars and activities added
            // afterwards.
            var timeLine = new TimeLine(sessionEndTime, zoomFactor);
            ganttChartGrid.Children.Add(timeLine, 0, 0);
            Grid.SetRowSpan(timeLine, ganttChartGrid.RowDefinitions.Count);

            if (session.HeartRates.Any())
            {
                // The plot takes row 0, the row reserved by activityGridOffset.
                ganttChartGrid.Children.Add(new Plot(session.NeobeatOffset, (int)session.Duration.TotalMilliseconds, session.HeartRates), 0, 0);
            }

            row = 0;
            foreach (var activity in activityList)
            {
                // Each row's activity view is added after the bar and timeline, so it is drawn
                // above them.
                var uiActivity = new ActivityLayout(activity, session.IsUploaded) { HorizontalOptions = LayoutOptions.FillAndExpand };
                    ganttChartGrid.Children.Add(uiActivity, 0, row + activityGridOffset);
                uiActivity.CommentChanged += (s, e) =>
                {
                    CommentChanged?.Invoke(s, e);
                };
                //Register Layout changed of the activity to know when everything is loaded so we can add it as a label to the "Titlebar"
                uiActivity.SizeChanged += Grid_SizeChanged;
                row++;
            }

            return ganttChartGrid;
        }

        private void Grid_SizeChanged(object sender, EventArgs e)
        {

            // Only the first size reported for a title counts, so later resizes do not change the
            // label heights.
            if (sender is ActivityLayout activity && !_rowHeights.ContainsKey(activity.ViewModel.Name))
            {
                _rowHeights.Add(activity.ViewModel.Name, activity.Height);
                var activityList = GroupActivities(_session);
                // Because each title is added only once, this count matches exactly once and
                // SetResult runs a single time.
                if (_rowHeights.Count == activityList.Count)
                {
                    _sizeChangedCompletionSource.SetResult(true);
                }
            }
        }

        private Label GetRowTitle(string text)
        {
            // Right-aligned, non-wrapping title with an 8 unit gap before the chart.
            var label = new NeoLabel(App.IsPhone)
            {
                Text = text,
                LineBreakMode = LineBreakMode.NoWrap,
                FontSize = 18,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End
            };
            return label;
        }

        private List<ActivityLayoutViewModel> GroupActivities(Session session)
        {
            // Groups activities by display title and orders the groups by the sort order of each
            // group's first type. The query is deferred, so it is re-run for each title lookup
            // below.
            var rangedActivities = session
                .Activities
                .GroupBy(a => GetTitle(a.Type))
                .OrderBy(g => ActivityTypeSortOrder.GetSortOrder(g.First().Type))
                .Select(g => new ActivityLayoutViewModel
                {
                    Name = g.Key,
                    SessionEndTime = (int)session.Duration.TotalMilliseconds,
                    IsUploaded = session.IsUploaded,
                    Registrations = GetRegistrations(g)
                });

            // Known activity types plus Caress are ordered and mapped to titles, and Distinct
            // keeps the first occurrence, so every title gets a row even with no activities.
            // Activities whose title is not in this set get no row.
            var ret = ActivityDefinitions.TimeSpanActivities.Union(new[] { ActivityType.Caress })
                .Union(ActivityDefinitions.TimeStampActivities).OrderBy(ActivityTypeSortOrder.GetSortOrder).Select(GetTitle).Distinct().Select(title =>
                {
                    var activityViewModel = rangedActivities.FirstOrDefault(activityViewModel => activityViewModel.Name == title);
                    if (activityViewModel == null)
                    {
                        // A title with no recorded activities gets an empty row.
                        activityViewModel = new ActivityLayoutViewModel
                        {
                            Name = title,
                            SessionEndTime = (int)session.Duration.TotalMilliseconds,
                            IsUploaded = session.IsUploaded,
                            Registrations = new List<ActivityLayoutRegistrationViewModel>(),
                        };
                    }

                    return activityViewModel;
                });

            return ret.ToList();
        }

        private List<ActivityLayoutRegistrationViewModel> GetRegistrations(IEnumerable<Activity> activities)
        {
            // Maps each activity to one registration; deleted activities are kept, with their
            // Deleted flag copied.
            return activities.Select(GetRegistrationViewModel).ToList();
        }

        private ActivityLayoutRegistrationViewModel GetRegistrationViewModel(Activity activity)
        {
            return new ActivityLayoutRegistrationViewModel
            {
                ActivityType = activity.Type,
                Comment = activity.Note,
                Start = activity.Start,
                Stop = activity.Stop,
                Deleted = activity.Deleted,
            };
        }

        private string GetTitle(ActivityType at)
        {
            // Several breathing-related types and Caress share one Breathing row, Sensations is
            // shown under Massage's name, and three types share the Events row.
            switch (at)
            {
                case ActivityType.NotBreathing:
                case ActivityType.Gasping:
                case ActivityType.Breathing:
                case ActivityType.StartBreath:
                case ActivityType.FinishBreath:
                case ActivityType.Caress:
                    return AppResources.ViewerBreathing;
                case ActivityType.Sensations:
                    return ActivityDefinitions.GetActivityTypeName(ActivityType.Massage);
                case ActivityType.TiltHeadBack:
                case ActivityType.Hat:
                case ActivityType.NeoBeatStatus:
                    return AppResources.ViewerEvents;
                default:
                    return ActivityDefinitions.GetActivityTypeName(at);
            }
        }

    }
}
