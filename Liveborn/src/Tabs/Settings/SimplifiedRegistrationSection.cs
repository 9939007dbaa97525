/*
 * Shows a switch that mirrors App.Settings.SimplifiedRegistrationPage. It starts from the stored
 * value, and each toggle writes the new value straight back.
 */
using Liveborn.Localization;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms.Views;

namespace Liveborn.Tabs.Settings
{
    public class SimplifiedRegistrationSection : SectionBase
    {

        public SimplifiedRegistrationSection()
        {
            var layout = GetSwitch(AppResources.SimplifiedDescription, App.Settings.SimplifiedRegistrationPage, SimplifiedRegistrationToggled);
            Content = layout;
        }

        private void SimplifiedRegistrationToggled(object sender, ToggledEventArgs e)
        {
            App.Settings.SimplifiedRegistrationPage = e.Value;
        }
    }
}
