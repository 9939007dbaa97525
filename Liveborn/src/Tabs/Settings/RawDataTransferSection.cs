/*
 * Builds a settings section with two switches, one for transferring raw Moyo data and one for raw
 * NeoBeat data. Each switch is followed by a row with a numeric box for a maximum time deviation,
 * in minutes for Moyo and seconds for NeoBeat. Switch rows come from SectionBase.GetSwitch and
 * offset rows from GetOffsetPicker. The offset rows are kept in fields so the toggle handlers can
 * show or hide them. Each toggle writes its flag to App.Settings and sets its row's visibility,
 * and each box writes any text that parses as an int.
 */
using System;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Localization;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings
{
    public class RawDataTransferSection : SectionBase
    {
        private View _neoBeatMaxOffset;
        private View _moyoMaxOffset;
        public RawDataTransferSection()
        {
            // True on Android or in debug mode; the Moyo row and its offset are shown only then.
            var showMoyo = Device.RuntimePlatform == Device.Android || App.Settings.IsInDebugMode;

            // The Moyo switch is hidden when showMoyo is false, so MoyoTransferToggled, which does
            // not check showMoyo, is not reached from the screen in that case.
            var moyoLabelLayout = GetSwitch(AppResources.RawDataMoyo, App.Settings.TransferRawDataMoyo, MoyoTransferToggled);
            moyoLabelLayout.IsVisible = showMoyo;
            var neoBeatLabelLayout = GetSwitch(AppResources.RawDataNeoBeat, App.Settings.TransferRawDataNeoBeat, NeoBeatTransferToggled);

            // The toggle handlers are attached above but use these fields; they only fire on user
            // toggles after construction, by which time the fields are assigned.
            _moyoMaxOffset = GetOffsetPicker(AppResources.SettingsMoyoMaxTimeDeviation, Liveborn.Debrief.Localization.AppResources.minutes, App.Settings.MoyoMaxTimeDeviationMinutes, OnMaxMoyoChanged);
            _moyoMaxOffset.IsVisible = showMoyo && App.Settings.TransferRawDataMoyo;
            
            _neoBeatMaxOffset = GetOffsetPicker(AppResources.SettingsNeoBeatMaxTimeDeviation, Liveborn.Debrief.Localization.AppResources.seconds, App.Settings.NeoBeatMaxTimeDeviationSeconds, OnMaxNeoBeatChanged);
            _neoBeatMaxOffset.IsVisible = App.Settings.TransferRawDataNeoBeat;


            var content = new StackLayout
            {
                Children = {
                    moyoLabelLayout,
                    _moyoMaxOffset,
                    neoBeatLabelLayout,
                    _neoBeatMaxOffset
                }
            };

            Content = content;
        }

        /// <summary>
        /// No range check here: "0" or a negative number parses and is stored. Empty or non-numeric
        /// text is left in the box and the setting is unchanged.
        /// </summary>
        private void OnMaxMoyoChanged(object sender, TextChangedEventArgs e)
        {
            if (int.TryParse(e.NewTextValue, out int value))
            {
                App.Settings.MoyoMaxTimeDeviationMinutes = value;
            }
        }

        private void OnMaxNeoBeatChanged(object sender, TextChangedEventArgs e)
        {
            if (int.TryParse(e.NewTextValue, out int value))
            {
                App.Settings.NeoBeatMaxTimeDeviationSeconds = value;
            }
        }

        /// <summary>
        /// defaultValue is the current setting shown in the box. The width is three times the font
        /// size, wider than the other settings boxes, and the caller's handler runs on every edit.
        /// </summary>
        private View GetOffsetPicker(string text, string suffix, int defaultValue, EventHandler<TextChangedEventArgs> onChanged)
        {
            var fontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            var inputText = new NeoLabel(App.IsPhone) { Text = text, VerticalOptions = LayoutOptions.Center };

            var suffixText = new NeoLabel(App.IsPhone) { Text = suffix, VerticalOptions = LayoutOptions.Center };

            var inputOffsetBox = new Entry
            {
                FontSize = fontSize,
                WidthRequest = fontSize * 3,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = StyleGuide.DarkGreyText,
                Text = defaultValue.ToString(),
                Keyboard = Keyboard.Numeric,
            };

            inputOffsetBox.TextChanged += onChanged;

            var offsetPicker = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = {
                    inputText,
                    inputOffsetBox,
                    suffixText
                }
            };

            return offsetPicker;
        }

        /// <summary>
        /// Visibility follows the stored flag just written, so the offset row appears only while
        /// transfer is on.
        /// </summary>
        private void MoyoTransferToggled(object sender, ToggledEventArgs e)
        {
            App.Settings.TransferRawDataMoyo = e.Value;
            _moyoMaxOffset.IsVisible =  App.Settings.TransferRawDataMoyo;
        }

        private void NeoBeatTransferToggled(object sender, ToggledEventArgs e)
        {
            App.Settings.TransferRawDataNeoBeat = e.Value;
            _neoBeatMaxOffset.IsVisible = App.Settings.TransferRawDataNeoBeat;
        }
    }
}
