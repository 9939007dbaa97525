/*
 * Base view for settings sections. GetSwitch builds a horizontal row with a label and a
 * CustomSwitch in the shared green tint. The switch starts at initialSetting and calls onToggled
 * on each change. The handler is attached after IsToggled is set, so building the row does not
 * fire it. The whole row is returned, so callers can hide it as one unit.
 */
using System;
using Liveborn.Views;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings
{
    public class SectionBase : ContentView
    {
        protected StackLayout GetSwitch(string text, bool initialSetting, EventHandler<ToggledEventArgs> onToggled)
        {
            var label = new Zalrevel.NeoBeat.Forms.Views.NeoLabel(App.IsPhone) { Text = text };

            var switchButton = new CustomSwitch
            {
                TintColor = StyleGuide.QUATELINGreen,
                Margin = new Thickness(16, 0, 0, 0),
                IsToggled = initialSetting,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
            };

            switchButton.Toggled += onToggled;

            return new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    label,
                    switchButton
                }
            };
        }
    }
}
