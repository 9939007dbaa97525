/*
 * Minimal INotifyPropertyChanged base whose NotifyPropertyChanged raises PropertyChanged,
 * defaulting the name to the calling member through CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NeoBeat.Util
{
    public class FormsNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
