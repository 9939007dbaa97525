/*
 * Wraps one discovered monitor as a row in the switch list, with a display name, a connected flag
 * and the derived connectable state and colours. Setting Connected recomputes Connectable and
 * notifies the properties that depend on it.
 */
using Zalrevel.NeoBeat.Forms;
using Liveborn.Models;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionRegistration.ChangeNeoBeat
{
    public class VisibleNeoBeatViewModel : ViewModelBase
    {
        public VisibleNeoBeatViewModel(DiscoveredNeobeatViewModel discoveredNeobeat, bool connected)
        {
            DiscoveredNeobeat = discoveredNeobeat;
            Connected = connected;

            // With alias "Bed 3" and serial "S1", the name is "Bed 3 (S1)"; without an alias it is
            // just "S1".
            DisplayName = string.IsNullOrEmpty(discoveredNeobeat.Alias)
                ? discoveredNeobeat.SerialNumber
                : discoveredNeobeat.Alias + " (" + discoveredNeobeat.SerialNumber + ")";
            
            UpdateConnectableStatus();
        }

        private void UpdateConnectableStatus()
        {
            // This is a snapshot. Later changes in the monitor's mode, activity or bonding do not
            // update it until Connected is set again.
            Connectable = !Connected && NeoBeatConnectionSelectorService.IsConnectable(DiscoveredNeobeat);
            
            OnPropertyChanged(nameof(Connectable)); 
            OnPropertyChanged(nameof(TextColor)); 
            OnPropertyChanged(nameof(BackgroundColor)); 
        }

        public bool Connectable { get; private set; }
        
        public DiscoveredNeobeatViewModel DiscoveredNeobeat { get; }
        
        public bool Connected
        {
            get => Get();
            set
            {
                Set(value);
                UpdateConnectableStatus();
            }
        }

        public string DisplayName { get; }

        public Color TextColor => Connected && !DiscoveredNeobeat.IsOnStand ? Color.White : StyleGuide.DarkGreyText;
        /// <summary>
        /// A connected row that is off the stand is green. Any other row is transparent when
        /// connectable and grey otherwise, so a connected monitor on the stand shows grey.
        /// </summary>
        public Color BackgroundColor => Connected && !DiscoveredNeobeat.IsOnStand ? StyleGuide.QUATELINGreen : Connectable ? Color.Transparent : StyleGuide.GreyBackground;
    }
}
