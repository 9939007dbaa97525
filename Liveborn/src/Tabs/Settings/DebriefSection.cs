/*
 * Settings section holding a single switch from GetSwitch, which shows App.Settings.DebriefEnabled
 * and writes each toggle back to it.
 */
using Liveborn.Localization;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings
{
    public class DebriefSection : SectionBase
    {
        public DebriefSection()
        {
            var debriefOption = GetSwitch(AppResources.DebriefSettingsDescription, App.Settings.DebriefEnabled, DebriefEnabledToggled);
            Content = debriefOption;
        }

        void DebriefEnabledToggled(object sender, ToggledEventArgs e)
        {
            App.Settings.DebriefEnabled = e.Value;
        }
    }
}
