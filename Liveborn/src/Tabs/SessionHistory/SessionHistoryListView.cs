/*
 * Shows a table of session rows under a header whose date, session ID, clinical and duration
 * titles can be tapped to re-sort the rows. The constructor builds the header first, which seeds
 * the sort helper's per-column flags and creates the four sort-icon labels, and only then calls
 * ShowDateOrder, which needs both. SetData stores the list and marks the date column as the
 * current order. A header tap hides every icon, shows the tapped column's icon from the sort
 * helper, then sorts the stored list and displays the result, which becomes the list the next tap
 * sorts. Row taps are passed on through ObservationTapped.
 */
using System;
using System.Collections.Generic;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Helpers;
using Liveborn.Localization;
using Liveborn.Tabs.SessionHistory;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory
{
    public class SessionHistoryListView : StackLayout
    {
        /// <summary>
        /// Holds one flag per sortable column in SortColumns, keyed by the SortPriority name as
        /// text, and supplies the icon and the sorted list for a column.
        /// </summary>
        private readonly SessionHistorySortHelper _sortHelper;

        /// <summary>
        /// Raised for each row tap, with the ListView as sender and the ListView's own tap
        /// arguments.
        /// </summary>
        public event EventHandler<ItemTappedEventArgs> ObservationTapped;

        #region Column Constants

        /// <summary>
        /// Each ID is set as a header container's ClassId and mapped back to a SortPriority in
        /// GetSortPriority, so both places must use these same constants.
        /// </summary>
        private const string DateTimeColumnId = "DateTimeColumnId";
        private const string SessionIdColumnId = "SessionIdColumnId";
        private const string DurationColumnId = "DurationColumnId";
        private const string ClinicalColumnId = "ClinicalColumnId";
        private const string UploadStatusColumnId = "UploadStatusColumnId";

        #endregion

        /// <summary>
        /// The list last shown; each sort starts from it, so successive sorts build on the previous
        /// result.
        /// </summary>
        private List<SessionHistoryListViewCellViewModel> _sessions;

        private Label _sortByDateTimeLabel;
        private Label _sortBySessionIdLabel;

        private Label _sortByDurationLabel;

        private Label _sortByClinicalLabel;

        private readonly ListView _sessionsListView;

        public SessionHistoryListView()
        {
            _sortHelper = new SessionHistorySortHelper();
            _sessions = new List<SessionHistoryListViewCellViewModel>();
            // RecycleElement reuses row cells as the list scrolls, and the integer row height
            // matches the header row, which is built from the same RowHeight.
            _sessionsListView = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                RowHeight = (int)SessionHistoryListViewCell.RowHeight,
                ItemTemplate = new DataTemplate(typeof(SessionHistoryListViewCell)),
                SeparatorColor = StyleGuideBase.DarkGreyText,
                HasUnevenRows = false,
                HeightRequest = App.ScreenHeight
            };
            _sessionsListView.ItemTapped += (sender, args) =>
            {
                ObservationTapped?.Invoke(sender, args);
            };

            VerticalOptions = LayoutOptions.StartAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            BackgroundColor = Color.White;
            Spacing = 0;

            // CreateHeader must run before ShowDateOrder, because it creates the sort labels and
            // the SortColumns keys that ShowDateOrder writes and reads.
            Children.Add(CreateHeader());
            Children.Add(_sessionsListView);
            ShowDateOrder();
        }

        private void ShowDateOrder()
        {
            ResetSortLabels();
            // The flag is set to true before the icon is read, so the date header shows the icon
            // for that state.
            _sortHelper.SortColumns[$"{SortPriority.ByDate}"] = true;
            var icon = _sortHelper.GetIconForSortPriority($"{SortPriority.ByDate}");
            _sortByDateTimeLabel.Text = icon.Symbol.ToString();
            _sortByDateTimeLabel.FontFamily = icon.FontName;
            _sortByDateTimeLabel.IsVisible = true;
            // That order is already applied, so the first tap on the date header reverses it.
            _sortHelper.SortColumns[$"{SortPriority.ByDate}"] = false;
        }

        private StackLayout CreateHeader()
        {
            var headerLayout = new StackLayout
            {
                HeightRequest = SessionHistoryListViewCell.RowHeight,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                BackgroundColor = Color.White
            };

            //grid
            var columnGrid = new Grid
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(SessionHistoryListViewCell.Padding, 0),
                HeightRequest = SessionHistoryListViewCell.RowHeight,
            };
            // The row is 0.5 shorter than the header layout, which leaves room for the 0.5-high
            // separator added below the grid.
            columnGrid.RowDefinitions.Add(new RowDefinition { Height = SessionHistoryListViewCell.RowHeight - 0.5 });

            // Header and rows take their column widths from the same method, so each header title
            // stays above its cell values.
            SessionHistoryListViewCell.AddColumns(columnGrid);

            var dateTimeHeaderLayout = GetColumnHeaderContainer(DateTimeColumnId, true);
            _sortByDateTimeLabel = GetSortIcon();
            var dateTimeHeaderLabel = GetLabel(AppResources.HistoryTableHeaderStart);
            dateTimeHeaderLayout.Children.Add(dateTimeHeaderLabel);
            dateTimeHeaderLayout.Children.Add(_sortByDateTimeLabel);

            var sessionIdHeaderLayout = GetColumnHeaderContainer(SessionIdColumnId, true);
            _sortBySessionIdLabel = GetSortIcon();
            sessionIdHeaderLayout.Children.Add(GetLabel(AppResources.HistoryTableHeaderSessionId));
            sessionIdHeaderLayout.Children.Add(_sortBySessionIdLabel);

            var durationHeaderLayout = GetColumnHeaderContainer(DurationColumnId, false);
            _sortByDurationLabel = GetSortIcon();
            durationHeaderLayout.Children.Add(GetLabel(AppResources.HistoryTableHeaderDuration));
            durationHeaderLayout.Children.Add(_sortByDurationLabel);

            var clinicalHeadLayout = GetColumnHeaderContainer(ClinicalColumnId, false);
            _sortByClinicalLabel = GetSortIcon();
            var clinicalLabel = GetLabel(AppResources.SessionTypeClinical);
            // On phones the clinical title is shrunk to 70%; for example, a font size of 20
            // becomes 14.
            if (App.IsPhone) clinicalLabel.FontSize *= 0.7;
            
            clinicalHeadLayout.Children.Add(clinicalLabel);
            clinicalHeadLayout.Children.Add(_sortByClinicalLabel);

            // The status column gets no tap recognizer, so tapping it cannot trigger a sort.
            var statusHeaderLayout = GetColumnHeaderContainer(UploadStatusColumnId, false, false);
            statusHeaderLayout.Children.Add(GetLabel(AppResources.HistoryTableHeaderStatus));

            // Column indexes follow the cell layout, which puts clinical in column 2 and duration
            // in column 3, not the order in which the containers were built.
            columnGrid.Children.Add(dateTimeHeaderLayout, 0, 0);
            columnGrid.Children.Add(sessionIdHeaderLayout, 1, 0);
            columnGrid.Children.Add(clinicalHeadLayout, 2, 0);
            columnGrid.Children.Add(durationHeaderLayout, 3, 0);
            columnGrid.Children.Add(statusHeaderLayout, 4, 0);

            // All four flags start true, and every key that ShowDateOrder and SortClicked later
            // read or write is seeded here.
            _sortHelper.SortColumns.Clear();
            _sortHelper.SortColumns.Add($"{SortPriority.ByDate}", true);
            _sortHelper.SortColumns.Add($"{SortPriority.BySessionId}", true);
            _sortHelper.SortColumns.Add($"{SortPriority.ByDuration}", true);
            _sortHelper.SortColumns.Add($"{SortPriority.ByClinical}", true);

            headerLayout.Children.Add(columnGrid);

            var seperator = new BoxView
            {
                HeightRequest = 0.5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = StyleGuideBase.Gray
            };
            headerLayout.Children.Add(seperator);

            return headerLayout;
        }

        /// <summary>
        /// Hides all four sort icons; callers then make only the active one visible again.
        /// </summary>
        private void ResetSortLabels()
        {
            _sortByDateTimeLabel.IsVisible = false;
            _sortBySessionIdLabel.IsVisible = false;
            _sortByDurationLabel.IsVisible = false;
            _sortByClinicalLabel.IsVisible = false;
        }


        private Label GetSortIcon()
        {
            // GetFontIcon already sets this colour, and the fixed size of 16 replaces its scaled
            // default size.
            var icon = GetFontIcon(Icon.SortVerticalDownBold);
            icon.TextColor = StyleGuideBase.LightGrayText;
            icon.FontSize = 16;
            return icon;
        }

        /// <summary>
        /// Wraps a column title and its icon. ClassId lets SortClicked tell which column was
        /// tapped, clickable false leaves the container without a tap handler, and isLeftAlign
        /// places it at the column's start instead of its centre.
        /// </summary>
        private StackLayout GetColumnHeaderContainer(string classId, bool isLeftAlign, bool clickable = true)
        {
            var headerLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = isLeftAlign ? LayoutOptions.Start : LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                ClassId = classId
            };

            if (clickable)
            {
                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += SortClicked;
                headerLayout.GestureRecognizers.Add(tapGestureRecognizer);
            }

            return headerLayout;
        }

        private void SortClicked(object sender, EventArgs e)
        {
            // A TapGestureRecognizer reports the view it is attached to as sender, which here is
            // the header container.
            if (sender is StackLayout stackView)
            {
                // Icons are hidden before the lookup, so a ClassId that maps to no column leaves
                // no icon shown and the rows unchanged.
                ResetSortLabels();
                var sortPriority = GetSortPriority(stackView.ClassId);
                if (sortPriority != null)
                {
                    var icon = _sortHelper.GetIconForSortPriority($"{sortPriority}");
                    var sortLabel = GetSortLabel((SortPriority)sortPriority);
                    sortLabel.Text = icon.Symbol.ToString();
                    sortLabel.FontFamily = icon.FontName;
                    sortLabel.IsVisible = true;
                    ShowSessions(_sortHelper.Sort(_sessions, (SortPriority)sortPriority));
                }
            }
        }

        private Label GetSortLabel(SortPriority sortPriority)
        {
            // ByDate, and any value not listed, falls to the default and gets the date label.
            switch (sortPriority)
            {
                case SortPriority.BySessionId:
                    return _sortBySessionIdLabel;
                case SortPriority.ByDuration:
                    return _sortByDurationLabel;
                case SortPriority.ByClinical:
                    return _sortByClinicalLabel;
                default:
                    return _sortByDateTimeLabel;
            }
        }

        private SortPriority? GetSortPriority(string stackLayoutClassId)
        {
            // Unknown IDs, including the status column's, return null, and SortClicked treats null
            // as no sort.
            switch (stackLayoutClassId)
            {
                case DateTimeColumnId:
                    return SortPriority.ByDate;
                case DurationColumnId:
                    return SortPriority.ByDuration;
                case SessionIdColumnId:
                    return SortPriority.BySessionId;
                case ClinicalColumnId:
                    return SortPriority.ByClinical;
                default:
                    return null;
            }
        }

        private Label GetLabel(string labelText)
        {
            var label = new NeoLabel(App.IsPhone)
            {
                Text = labelText,
                VerticalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = SessionHistoryListViewCell.FontSize,
            };
            return label;
        }

        /// <summary>
        /// The size is the platform's default label size scaled by App.SizeMultiplier.
        /// </summary>
        public Label GetFontIcon(Icon icon)
        {
            var label = new NeoLabel(App.IsPhone)
            {
                FontSize = (Device.GetNamedSize(NamedSize.Default, typeof(Label))) * App.SizeMultiplier,
                VerticalOptions = LayoutOptions.FillAndExpand,
                TextColor = StyleGuideBase.LightGrayText,
                HorizontalOptions = LayoutOptions.Center,
                FontFamily = icon.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                Text = icon.Symbol.ToString()
            };
            return label;
        }

        /// <summary>
        /// Shows sessions as loaded, newest first, with the date header's icon.
        /// </summary>
        public void SetData(List<SessionHistoryListViewCellViewModel> sessions)
        {
            // The label changes are posted to the main thread, and the rows are shown here without
            // any sorting.
            Device.BeginInvokeOnMainThread(ShowDateOrder);
            ShowSessions(sessions);
        }

        private void ShowSessions(List<SessionHistoryListViewCellViewModel> sessions)
        {
            // Assigned at once rather than inside the posted action, so a sort tapped before the
            // post runs still sorts the new list.
            _sessions = sessions;
            Device.BeginInvokeOnMainThread(() =>
            {
                // ItemsSource is set inside the posted action so the list view is changed on the
                // main thread.
                _sessionsListView.ItemsSource = sessions;
            });
        }
    }
}
