/*
 * Builds the white one-row header of a session view: a title on the left, the session start date
 * and duration stacked in the middle, and a delete icon on the right when one is allowed. Font
 * sizes and padding scale with the screen width. Tapping the icon only raises DeleteIconClicked
 * for the owner to handle. In debrief mode the date and duration block moves to the right and the
 * delete icon is left out.
 */
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Models;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer {
    public class SessionViewerHeader: Grid {

        public SessionViewerHeader(Session session, string title,bool isDebrief) {

            // Scale factor measured against a screen 1500 units wide: at width 750 it is 0.5, so a
            // Large size of 20 becomes 10.
            double multi = App.ScreenWidth / 1500d;

            // The title is scaled by a further 1.4 on phones or 2 otherwise; with the numbers
            // above, a tablet title is 20 * 0.5 * 2 = 20.
            NeoLabel titleLabel = new NeoLabel(App.IsPhone) {
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * multi * (App.IsPhone ? 1.4 : 2),
                TextColor = StyleGuide.LightGrayText,
                Text = title
            };

            Label calendarIcon = GetFontIcon(Icon.Calendar);
            calendarIcon.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * multi;
            calendarIcon.TextColor = StyleGuide.LightGrayText;

            Label dateLabel = new NeoLabel(App.IsPhone) {
                FontAttributes = FontAttributes.Bold,
                TextColor = StyleGuide.LightGrayText,
                Text = Formatter.FormatDateTime(session.StartUTC),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * multi,
                VerticalTextAlignment = TextAlignment.Center
            };

            StackLayout dateStack = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Children = { calendarIcon, dateLabel } };

            Label stopwatchIcon = GetFontIcon(Icon.StopWatch);
            stopwatchIcon.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * multi;
            stopwatchIcon.TextColor = StyleGuide.LightGrayText;

            Label durationLabel = new NeoLabel(App.IsPhone) {
                Text = Formatter.FormatTimeSpan(session.Duration),
                TextColor = StyleGuide.LightGrayText,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * multi,
                VerticalTextAlignment = TextAlignment.Center
            };

            // In debrief mode both this row and the enclosing block are aligned to the end, so the
            // duration sits right-aligned under the date.
            StackLayout durationStack = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = isDebrief?LayoutOptions.End: LayoutOptions.Center, Children = { stopwatchIcon, durationLabel } };

            StackLayout combinedStack = new StackLayout() { 
                HorizontalOptions = isDebrief ? LayoutOptions.End : LayoutOptions.Center, 
                Children = { dateStack, durationStack } 
            };

            Label deleteIcon = GetFontIcon(Icon.DeleteTrash);
            // Enlarged from the label's default font size, not from the screen-width factor.
            deleteIcon.FontSize = deleteIcon.FontSize * 1.5;
            deleteIcon.HorizontalOptions = LayoutOptions.End;
            deleteIcon.GestureRecognizers.Add(new TapGestureRecognizer() {
                Command = new Command(() => {
                    this.DeleteIconClicked?.Invoke(this, null);
                })
            });

            RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            // An auto column for the title, a star column for the date block and an auto column
            // for the delete icon.
            ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
            ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            Children.Add(titleLabel, 0, 0);
            Children.Add(combinedStack, 1, 0);
            if (isDebrief) {
                // There is no delete icon in debrief mode, so the block also spans the last column
                // and can reach the right edge.
                Grid.SetColumnSpan(combinedStack, 2);
            }
            // Delete is offered only outside debrief mode and only for sessions not yet uploaded.
            if (!isDebrief && !session.IsUploaded) {
                Children.Add(deleteIcon, 2, 0);
            }

            // Padding also scales with width, for example 10 units on an 800-wide screen.
            Padding = App.ScreenWidth / 80d;
            Margin = 0;
            BackgroundColor = Color.White;
        }

        /// <summary>
        /// Builds a centered label that draws the icon's symbol in the icon's own font; callers set
        /// the size and colour themselves.
        /// </summary>
        public static Label GetFontIcon(Icon icon) {
            NeoLabel iconLabel = new NeoLabel(App.IsPhone) {
                VerticalOptions = LayoutOptions.Center,
                FontFamily = icon.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = icon.Symbol.ToString()
            };
            return iconLabel;
        }

        /// <summary>
        /// Raised with null event args when the delete icon is tapped; the header deletes nothing
        /// itself.
        /// </summary>
        public event System.EventHandler DeleteIconClicked;
    }
}
