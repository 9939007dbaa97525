/*
 * Builds a settings section with a numeric box for how many days data is kept, followed by a
 * footnote. The box starts from App.Settings.DataRetentionDays, and every edit is validated: whole
 * numbers of zero or more are stored at once, other text is reverted to its previous value, and an
 * empty box is left alone.
 */
using Liveborn.Localization;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings
{
    public class RetentionDaysSection : SectionBase
    {

        public RetentionDaysSection()
        {
            var fontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

            var retentionDaysText = new Zalrevel.NeoBeat.Forms.Views.NeoLabel(App.IsPhone)
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Text = AppResources.RetentionDaysDescription
            };

            var durationInputBox = new Entry
            {
                FontSize = fontSize,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = fontSize * 2,
                TextColor = StyleGuide.DarkGreyText,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = App.Settings.DataRetentionDays.ToString(),
                Keyboard = Keyboard.Numeric,
            };

            durationInputBox.TextChanged += RetentionDaysInputBox_TextChanged;

            var retentionDaysFootnote = new Zalrevel.NeoBeat.Forms.Views.NeoLabel(App.IsPhone)
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Text = AppResources.RetentionDaysFootNote
            };

            var durationSelectionLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { retentionDaysText, durationInputBox }
            };
            
            var content = new StackLayout
            {
                Children = { durationSelectionLayout, retentionDaysFootnote }
            };
            Content = content;
        }

        /// <summary>
        /// Worked cases: "30" stores 30; "0" is accepted here, unlike the reminder minutes, which
        /// must be positive; "-1" and "7x" revert. Clearing the box returns early so a new number
        /// can be typed, and the stored value stays unchanged meanwhile.
        /// </summary>
        private void RetentionDaysInputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue.Equals(""))
            {
                return;
            }
            
            if (int.TryParse(e.NewTextValue, out int value))
            {
                if (value >= 0)
                {
                    App.Settings.DataRetentionDays = value;
                }
                else
                {
                    // Reverting raises TextChanged again with the old text, which this same method
                    // then handles.
                    ResetEntry(sender, e);
                }
            }
            else
            {
                ResetEntry(sender, e);
            }
        }

        /// <summary>
        /// Only an Entry sender is reset; any other sender leaves the text as it is.
        /// </summary>
        private static void ResetEntry(object sender, TextChangedEventArgs e)
        {
            var entry = sender as Entry;
            if (entry != null)
            {
                entry.Text = e.OldTextValue;
            }
        }
    }
}
