/*
 * Builds a settings row where the user turns a session-duration reminder on or off and, while it
 * is on, types the number of minutes after which it appears. The constructor reads the enabled
 * flag and the minute count from App.Settings once, then builds labels, a numeric Entry and a
 * CustomSwitch, and wires one handler to each. Toggling the switch writes the flag back to
 * App.Settings and shows or hides the minute row. Editing the Entry stores positive whole numbers
 * and restores the previous text for anything else.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Localization;
using Liveborn.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings
{
    public class DurationReminderIntervalPicker : ContentView
    {
        public DurationReminderIntervalPicker()
        {
            // Reused for the Entry's font and for its width, so the box stays narrow in proportion
            // to the text it holds.
            var fontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            // Read once: the switch's starting state and the starting visibility of every part of
            // the minute row follow this value, so the row opens consistent with the stored
            // setting.
            var reminderEnabled = App.Settings.SessionDurationReminderEnabled;

            var pickerTextFirstSection = new NeoLabel(App.IsPhone)
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = reminderEnabled,
                Text = AppResources.ShowReminder
            };

            var durationInputBox = new Entry
            {
                FontSize = fontSize,
                WidthRequest = fontSize * 2,
                TextColor = StyleGuide.DarkGreyText,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = reminderEnabled,
                Text = App.Settings.SessionDurationReminderAfterMinutes.ToString(),
                Keyboard = Keyboard.Numeric,
            };
            
            // TextChanged fires on every keystroke, so validation and saving happen per edit
            // rather than when editing ends.
            durationInputBox.TextChanged += DurationInputBox_TextChanged;


            var pickerTextSecondSection = new NeoLabel(App.IsPhone)
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = reminderEnabled,
                Text = AppResources.PickerTextSecondSection
            };

            var pickerContainer = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                IsVisible = reminderEnabled,
                Orientation = StackOrientation.Horizontal,
                Children = {
                    pickerTextFirstSection,
                    durationInputBox,
                    pickerTextSecondSection
                }
            };

            var reminderSwitch = new CustomSwitch
            {
                TintColor = StyleGuide.QUATELINGreen,
                Margin = new Thickness(16,0,0,0),
                IsToggled = reminderEnabled,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
            };

            // Visibility is set on the three children and on their container, because each child
            // also starts with its own IsVisible taken from the same flag; both levels are kept in
            // step.
            reminderSwitch.Toggled += (sender, e) =>
            {
                // Written straight to App.Settings; there is no separate save step.
                App.Settings.SessionDurationReminderEnabled = e.Value;
                pickerTextFirstSection.IsVisible = e.Value;
                durationInputBox.IsVisible = e.Value;
                pickerTextSecondSection.IsVisible = e.Value;
                pickerContainer.IsVisible = e.Value;
            };

            Content = new StackLayout
            {
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            new NeoLabel(App.IsPhone){
                                Text = AppResources.SettingsSessionLength,
                                FontSize = Device.GetNamedSize(App.IsPhone ?  NamedSize.Small : NamedSize.Medium,typeof(Label)),
                                VerticalOptions = LayoutOptions.Center,
                                TextColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGrayText
                            },
                            reminderSwitch
                        }
                    },
                    pickerContainer
                }
            };
        }

        /// <summary>
        /// Worked cases: "15" stores 15; "0" or "-3" parse but are not positive, so the text
        /// reverts; "1a" fails to parse and reverts. An empty box returns early, so the user can
        /// clear the field and type a new number while the stored setting keeps its last value.
        /// </summary>
        private void DurationInputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue.Equals(""))
            {
                return;
            }

            if (int.TryParse(e.NewTextValue, out int value))
            {
                if (value > 0)
                {
                    App.Settings.SessionDurationReminderAfterMinutes = value;
                }
                else
                {
                    // Setting the text raises TextChanged again with the old value, which this
                    // method handles in turn: an old positive number is stored again, and old
                    // empty text stops at the empty check.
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
