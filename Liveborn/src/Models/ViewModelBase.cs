using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NeoBeat.Util;

namespace Liveborn.Models
{
    /// <summary>
    /// View model whose properties keep their values by property name and announce changes.
    /// </summary>
    public class ViewModelBase : FormsNotifyPropertyChanged
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        protected T Get<T>(T defaultValue = default, [CallerMemberName] string propertyName = null)
        {
            return _values.TryGetValue(propertyName, out var value) ? (T)value : defaultValue;
        }

        /// <summary>
        /// Lets a bool property call Get() with no argument, where T could not be inferred.
        /// </summary>
        protected bool Get(bool defaultValue = false, [CallerMemberName] string propertyName = null)
        {
            return Get<bool>(defaultValue, propertyName);
        }

        /// <summary>
        /// Announces the change only when the value differs, unless notifyAlways is set.
        /// </summary>
        protected void Set<T>(T value, bool notifyAlways = false, [CallerMemberName] string propertyName = null)
        {
            if (!notifyAlways && _values.TryGetValue(propertyName, out var oldValue) && Equals(oldValue, value))
                return;
            _values[propertyName] = value;
            OnPropertyChanged(propertyName);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            NotifyPropertyChanged(propertyName);
        }
    }
}
