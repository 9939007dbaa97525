/*
 * Holds one row of the NeoBeat list and derives its three location flags from two inputs:
 * IsLinkedNotInRange and the optional DiscoveredNeobeat. Setting DiscoveredNeobeat moves the
 * PropertyChanged subscription from the old object to the new one. A change of either input, or of
 * IsOnStand on the device, raises all three flags through OnLocationChanged. Derived bools such as
 * AliasIsSet and NotConnecting are raised by the setters of the values they read.
 */
using System.ComponentModel;
using Zalrevel.NeoBeat.Forms;
using Liveborn.Models;

namespace Liveborn.Tabs.Settings.NeoBeat
{
    /// <summary>
    /// One row of the NeoBeat list: a linked monitor not seen yet, or a monitor in range, whose
    /// live state comes from DiscoveredNeobeat. Exactly one of the three icon flags is true.
    /// </summary>
    public class NeoBeatViewModel : ViewModelBase
    {
        public DiscoveredNeobeatViewModel DiscoveredNeobeat
        {
            get => Get<DiscoveredNeobeatViewModel>();
            set
            {
                // Read before Set, so this is still the old object and its handler is removed;
                // otherwise a replaced device would keep raising location changes on this row.
                if (DiscoveredNeobeat != null)
                {
                    DiscoveredNeobeat.PropertyChanged -= DiscoveredNeobeatPropertyChanged;
                }
                Set(value);
                if (value != null)
                {
                    value.PropertyChanged += DiscoveredNeobeatPropertyChanged;
                }
                // SerialNumber may fall back to the device's serial, so a new device can change
                // it.
                OnPropertyChanged(nameof(SerialNumber));
                OnLocationChanged();
            }
        }

        /// <summary>
        /// Rows added for newly seen monitors are given no serial, so the device's serial is used.
        /// </summary>
        public string SerialNumber
        {
            get => Get<string>() ?? DiscoveredNeobeat?.SerialNumber;
            set => Set(value);
        }

        public string Alias
        {
            get => Get<string>();
            set
            {
                Set(value);
                OnPropertyChanged(nameof(AliasIsSet));
                OnPropertyChanged(nameof(AliasIsNotSet));
            }
        }

        public bool AliasIsSet => !string.IsNullOrEmpty(Alias);

        public bool AliasIsNotSet => !AliasIsSet;

        public bool IsLinkedNotInRange
        {
            get => Get();
            set
            {
                Set(value);
                OnLocationChanged();
            }
        }

        public bool HasBeenLinked
        {
            get => Get();
            set => Set(value);
        }

        public bool IsConnecting
        {
            get => Get();
            set
            {
                Set(value);
                OnPropertyChanged(nameof(NotConnecting));
            }
        }

        public bool NotConnecting => !IsConnecting;

        public bool NotInRangeAndNotOnCharger => IsLinkedNotInRange || DiscoveredNeobeat == null;

        /// <summary>
        /// DiscoveredNeobeat is dereferenced here only when it is not null, because
        /// NotInRangeAndNotOnCharger is true for null and &amp;&amp; stops first. Example:
        /// IsLinkedNotInRange false, a device set and IsOnStand true give false, true, false for
        /// the three flags.
        /// </summary>
        public bool IsOnCharger => !NotInRangeAndNotOnCharger && DiscoveredNeobeat.IsOnStand;

        public bool IsInRangeAndNotOnCharger => !NotInRangeAndNotOnCharger && !DiscoveredNeobeat.IsOnStand;

        private void DiscoveredNeobeatPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes on the device do not alter the flags and are ignored.
            if (e.PropertyName == nameof(DiscoveredNeobeatViewModel.IsOnStand))
            {
                OnLocationChanged();
            }
        }

        private void OnLocationChanged()
        {
            OnPropertyChanged(nameof(NotInRangeAndNotOnCharger));
            OnPropertyChanged(nameof(IsOnCharger));
            OnPropertyChanged(nameof(IsInRangeAndNotOnCharger));
        }
    }
}
