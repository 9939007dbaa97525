/*
 * Defines the row cell for the session history list, along with the sizes and column layout that
 * the list's header reuses. The sizes are static and computed once from the screen width and the
 * platform's named font sizes. The constructor lays out date and time, session ID, a clinical
 * tick, duration and three status images across the five shared columns. It binds each of these to
 * a property of the row's view model.
 */
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Plugin.InputKit.Shared.Controls;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory
{
    public class SessionHistoryListViewCell : ViewCell
    {
        /// <summary>
        /// These values are computed once, when the type is first used, so App's screen values must
        /// already be set by then. Padding is truncated to an int; a screen width of 800 gives 10.
        /// </summary>
        public static readonly int Padding = (int)(App.ScreenWidth / 80);
        /// <summary>
        /// Two large font heights plus a part scaled by screen width; at width 800 with Padding 10,
        /// that part is 10 * 800 / 800 = 10.
        /// </summary>
        public static readonly double RowHeight = Device.GetNamedSize(NamedSize.Large, typeof(Label))*2 + (Padding * App.ScreenWidth / 800);
        public static readonly double FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Micro : NamedSize.Default, typeof(Label))*1.2;
        /// <summary>
        /// Each status image is this tall, and the status grid is three of them wide.
        /// </summary>
        public static readonly double IconSize = FontSize * 2;
        
        public SessionHistoryListViewCell()
        {
            var grid = new Grid
            {
                Padding = new Thickness(Padding, 0, Padding, 0), 
            };

            grid.RowDefinitions.Add(new RowDefinition { Height = RowHeight });

            AddColumns(grid);

            var lblDate = GetLabel(true);
            var lblTime = GetLabel(true);

            var dateTimeLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill,
                Spacing = 0,
                Children = {lblDate, lblTime}
            };

            grid.Children.Add(dateTimeLayout, 0, 0);

            var sessionId = GetLabel(true);
            sessionId.HorizontalOptions = LayoutOptions.FillAndExpand;
            grid.Children.Add(sessionId, 1, 0);

            // The tick glyph is hidden by default; its visibility is bound to ClinicalSession
            // below.
            var clinicalLabel = GetLabel(false);
            clinicalLabel.FontSize = FontSize * 1.5;
            clinicalLabel.FontFamily = Icon.Check.FontName;
            clinicalLabel.TextColor = Color.FromHex("#7c7c7c");
            clinicalLabel.Text = Icon.CheckBold.Symbol.ToString();
            clinicalLabel.IsVisible = false;
            grid.Children.Add(clinicalLabel, 2, 0);

            var lblDuration = GetLabel(false);
            grid.Children.Add(lblDuration, 3, 0);

            var statusGrid = new Grid
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                ColumnSpacing = 5
            };
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star});
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star});
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star});
            statusGrid.HeightRequest = IconSize;
            statusGrid.WidthRequest = IconSize*3;
            
            // Columns 0 to 2 of the status grid hold the observation, NeoBeat and Moyo status
            // images.
            AddIcon(statusGrid, 0, nameof(SessionHistoryListViewCellViewModel.ObservationStatusImageSource));
            AddIcon(statusGrid, 1, nameof(SessionHistoryListViewCellViewModel.NeoBeatEpisodeStatusImageSource));
            AddIcon(statusGrid, 2, nameof(SessionHistoryListViewCellViewModel.MoyoEpisodeStatusImageSource));

            grid.Children.Add(statusGrid, 4, 0);

            // OneTime bindings read their values when the binding context is set, which also
            // happens when a recycled cell gets a new row. Later property changes on a view model
            // do not update the row.
            lblDate.SetBinding(Label.TextProperty, nameof(SessionHistoryListViewCellViewModel.Date), BindingMode.OneTime);
            lblTime.SetBinding(Label.TextProperty, nameof(SessionHistoryListViewCellViewModel.Time), BindingMode.OneTime);
            sessionId.SetBinding(Label.TextProperty, nameof(SessionHistoryListViewCellViewModel.CaseId), BindingMode.OneTime);
            lblDuration.SetBinding(Label.TextProperty, nameof(SessionHistoryListViewCellViewModel.Duration), BindingMode.OneTime);
            clinicalLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(SessionHistoryListViewCellViewModel.ClinicalSession), BindingMode.OneTime);
            View = grid;
        }

        private void AddIcon(Grid statusGrid, int column, string imageSourceBinding)
        {
            var image = new Image
            {
                HeightRequest = IconSize
            };
            image.SetBinding(Image.SourceProperty, imageSourceBinding, BindingMode.OneTime);
            statusGrid.Children.Add(image, column, 0);
        }

        /// <summary>
        /// The star weights 4.5, 4, 2, 2.5 and 4 sum to 17, so 680 units of width split into 180,
        /// 160, 80, 100 and 160. Both the header and the rows call this, so a change here moves
        /// both.
        /// </summary>
        public static void AddColumns(Grid grid)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4.5, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.5, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
        }

        /// <summary>
        /// Left-aligned labels start at the column edge in both layout and text; all others are
        /// centred in both.
        /// </summary>
        private Label GetLabel(bool isLeftAligned)
        {
            var label = new NeoLabel(App.IsPhone)
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = FontSize,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = isLeftAligned ? LayoutOptions.Start : LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = isLeftAligned ? TextAlignment.Start : TextAlignment.Center,
            };
            return label;
        }
    }
}
