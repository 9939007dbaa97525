/*
 * Holds the rows and visibility of the popup used to switch monitors. UpdateNeoBeats rebuilds the
 * rows from discovery results, strongest signal first. ShowNeoBeatList marks which row is
 * connected and opens the list. SwitchCommand closes the list and raises NewNeoBeatSelected for a
 * connectable row, while Cancel and Reset simply close it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat.Forms;
using Liveborn.Models;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionRegistration.ChangeNeoBeat
{
    public class ChangeNeoBeatPopupListViewModel : ViewModelBase
    {
        /// <summary>
        /// A shared default, returned before any list is set and assigned again by Reset.
        /// </summary>
        private static readonly List<VisibleNeoBeatViewModel> EmptyList = new List<VisibleNeoBeatViewModel>();

        public event EventHandler<DiscoveredNeobeatViewModel> NewNeoBeatSelected;

        public ChangeNeoBeatPopupListViewModel()
        {
            CancelCommand = new Command(Cancel);
            SwitchCommand = new Command<VisibleNeoBeatViewModel>(Switch);
        }

        private void Switch(VisibleNeoBeatViewModel neoBeat)
        {
            // A tap on a connected or unconnectable row is ignored, and the list stays open.
            if (!neoBeat.Connectable)
            {
                return;
            }
            
            NeoBeatListVisible = false;
            
            NewNeoBeatSelected?.Invoke(sender: this, e: neoBeat.DiscoveredNeobeat);
        }

        public void UpdateNeoBeats(IEnumerable<DiscoveredNeobeatViewModel> neoBeats, string connectedSerial)
        {
            // With A at -40 and B at -70, A is listed before B. A row is kept only if it matches
            // connectedSerial or is currently connectable.
            NeoBeats = neoBeats.OrderByDescending(n => n.Rssi).Select(n => new VisibleNeoBeatViewModel(n, n.SerialNumber == connectedSerial)).Where(n => n.Connected || n.Connectable).ToList();
        }

        private void Cancel()
        {
            NeoBeatListVisible = false;
        }

        public List<VisibleNeoBeatViewModel> NeoBeats
        {
            get => Get(EmptyList);
            private set => Set(value);
        }

        public string CancelText => Localization.AppResources.Cancel;
        public Command CancelCommand { get; }
        public Command<VisibleNeoBeatViewModel> SwitchCommand { get; }

        public void Reset()
        {
            NeoBeats = EmptyList;
            NeoBeatListVisible = false;
        }

        public void ShowNeoBeatList(string selectedSerialNumber)
        {
            // Setting Connected on each row recomputes its Connectable flag and colours. As a
            // result, the mark follows selectedSerialNumber rather than the serial given to
            // UpdateNeoBeats.
            NeoBeats.ForEach(n => n.Connected = n.DiscoveredNeobeat.SerialNumber == selectedSerialNumber);
            NeoBeatListVisible = true;
        }

        public bool NeoBeatListVisible
        {
            get => Get();
            private set => Set(value);
        }

        public string NeoBeatSwitchLabel => Localization.AppResources.NeoBeatSwitchLabel;

        public bool CanSwitch(string lockedSerial)
        {
            // Checks the monitor's current state rather than the cached Connectable flag, and
            // skips the locked serial. It is true only when some other monitor could be taken.
            return NeoBeats.Any(n => NeoBeatConnectionSelectorService.IsConnectable(n.DiscoveredNeobeat) && n.DiscoveredNeobeat.SerialNumber != lockedSerial);
        }
    }
}
