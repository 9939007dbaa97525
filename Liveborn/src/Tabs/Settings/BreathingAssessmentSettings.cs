/*
 * Builds a settings section with a switch that turns the breathing-assessment reminder on or off
 * and, below it, a numeric field for the reminder's duration in seconds. Both controls take their
 * starting values from App.Settings and write changes straight back to it. The duration row is
 * visible only while the reminder is enabled.
 */
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Localization;
using Liveborn.Tabs.Settings;
using Liveborn.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings
{
    public class BreathingAssessmentSettings : SectionBase
    {
        public BreathingAssessmentSettings()
        {
            var fontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));

            var durationSetting = new Entry
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = fontSize,
                Keyboard = Keyboard.Numeric,
                TextColor = StyleGuide.DarkGreyText,
                WidthRequest = fontSize * 4, //Wide enough for x.xx format
                HorizontalTextAlignment = TextAlignment.Center,
                Text = App.Settings.BreathingAssessmentDurationSeconds.ToString()
            };

            durationSetting.TextChanged += (sender, e) =>
            {
                // Only a positive whole number is stored. For example "30" saves 30, while "",
                // "0", "-5" or "1.5" fail this test and leave the saved value unchanged, even
                // though the field keeps showing the typed text.
                if (int.TryParse(e.NewTextValue, out var newValue) && newValue > 0)
                {
                    App.Settings.BreathingAssessmentDurationSeconds = newValue;
                }
            };


            var labelBefore = new NeoLabel(App.IsPhone)
            {
                VerticalOptions = LayoutOptions.Center,
                Text = AppResources.SettingsBreathingAssessmentPopupBefore
            };

            var labelAfter = new NeoLabel(App.IsPhone)
            {
                VerticalOptions = LayoutOptions.Center,
                Text = AppResources.SettingsBreathingAssessmentSeconds
            };

            // The duration row starts hidden when the reminder is off, which matches the switch's
            // initial state set below.
            var line2 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { labelBefore, durationSetting, labelAfter },
                IsVisible = App.Settings.BreathingAssessmentReminderEnabled
            };

            var optionSwitch = new Views.CustomSwitch
            {
                TintColor = StyleGuide.QUATELINGreen,
                Margin = new Thickness(16, 0, 0, 0),
                IsToggled = App.Settings.BreathingAssessmentReminderEnabled,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            // Toggling stores the new state and shows or hides the duration row in the same step,
            // so the row always follows the setting.
            optionSwitch.Toggled += (sender, e) =>
            {
                var wasToggeled = e.Value;
                App.Settings.BreathingAssessmentReminderEnabled = wasToggeled;
                line2.IsVisible = wasToggeled;
            };
            var line1Text = new NeoLabel(App.IsPhone)
            {
                Text = AppResources.SettingsBreathingAssessmentReminderTitle,
                FontSize = Device.GetNamedSize(App.IsPhone ? NamedSize.Default : NamedSize.Large, typeof(Label)),
                TextColor = StyleGuide.LightGrayText,
                VerticalOptions = LayoutOptions.Center
            };
            var line1 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { line1Text, optionSwitch }
            };

            Content = new StackLayout
            {
                Children = { line1, line2 }
            };
        }
    }
}
