/*
 * Backs a NeoBeat picker shown before an observation. It lists a fixed "first detected" entry,
 * selected by default, followed by one entry per bonded device. ExpandNeoBeats swaps the collapsed
 * expander for the full list, and SelectedNeoBeat returns the serial of the first selected entry.
 * ResetState restores the initial selection and the collapsed view.
 */
using System.Collections.Generic;
using System.Linq;
using Liveborn.Localization;
using Liveborn.Models;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionRegistration.BeforeStart
{
    public class PreObservationNeoBeatSelectorViewModel : ViewModelBase
    {
        #region Construction

        public PreObservationNeoBeatSelectorViewModel()
        {
            ExpandNeoBeatsCommand = new Command(ExpandNeoBeats);
            // Entries follow the order of the bonded-device keys; the fixed entry is then inserted
            // at index 0, ahead of them.
            SelectableNeoBeats = App.Settings.BondedNeoBeats.Select(bnb => GetSelectableNeoBeatFromSerial(bnb.Key)).ToList();
            SelectableNeoBeats.Insert(0, new SelectableNeoBeat()
            {
                DisplayName = AppResources.LockNeoBeatFirstDetected,
                Selected = true
            });

            // True only with two or more bonded devices; a single bonded device gives false.
            HasBondedNeoBeats = App.Settings.BondedNeoBeats.Count > 1;
        }

        #endregion

        #region Properties

        private SelectableNeoBeat GetSelectableNeoBeatFromSerial(string serialNumber)
        {
            var alias = App.Settings.GetAlias(serialNumber);
            // The name is shown as "alias (serial)" when an alias exists, otherwise as the bare
            // serial.
            var displayName = string.IsNullOrEmpty(alias) ? serialNumber : $"{alias} ({serialNumber})";
            return new SelectableNeoBeat()
            {
                DisplayName = displayName,
                Serial = serialNumber
            };
        }

        public bool ShowExpander
        {
            get => Get(true);
            set => Set(value, true);
        }

        public bool ShowNeoBeatList
        {
            get => Get(false);
            set => Set(value, true);
        }

        private void ExpandNeoBeats()
        {
            ShowExpander = false;
            ShowNeoBeatList = true;
        }

        public List<SelectableNeoBeat> SelectableNeoBeats { get; }

        /// <summary>
        /// First throws InvalidOperationException if no entry is selected. The fixed entry has no
        /// Serial set, so choosing it yields Serial's default.
        /// </summary>
        public string SelectedNeoBeat => SelectableNeoBeats.First(nb => nb.Selected).Serial;

        public Command ExpandNeoBeatsCommand { get; }

        public bool HasBondedNeoBeats { get; }
        
        public string SelectedLabel => AppResources.LockNeoBeatSelectedLabel;
        
        public string FirstDetectedLabel => AppResources.LockNeoBeatFirstDetected;

        #endregion

        public void ResetState()
        {
            var i = 0;
            foreach (var item in SelectableNeoBeats)
            {
                // Only index 0, the fixed first-detected entry, stays selected.
                item.Selected = i == 0;
                i++;
            }

            ShowExpander = true;
            ShowNeoBeatList = false;
        }
    }

    public class SelectableNeoBeat : ViewModelBase
    {
        public string DisplayName
        {
            get => Get("");
            set => Set(value);
        }
        
        public string Serial
        {
            get => Get("");
            set => Set(value);
        }
        
        public bool Selected
        {
            get => Get(false);
            set
            {
                Set(value);
                // Every change of Selected is logged together with the entry's display name.
                Zalrevel.BLE.Log.Debug($"{DisplayName} is selected: {value}", nameof(Selected));
            }
        }
    }
}
