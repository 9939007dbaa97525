/*
 * Holds the bindable state of a file-transfer popup and rewrites it as a transfer moves from one
 * mode to the next. Each property setter stores its value and raises a change notification under
 * the property's name, so bound views refresh. UpdateViewModelState takes a FileTransferStatus and
 * logs its mode. It then picks one switch branch on the main thread, which sets the title,
 * message, image, progress bar, popup visibility and button state together. Progress and both
 * command properties are never assigned here, so other code sets them directly on the same
 * instance.
 */
using System;
using Zalrevel.BLE;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer
{
    /// <summary>
    /// Every setter assigns without comparing to the old value, so assigning an unchanged value
    /// still raises a notification and bound views refresh again.
    /// </summary>
    public class FileTransferPopupViewModel : BindableObject
    {
        private string _titleText;

        public string TitleText
        {
            get => _titleText;
            set
            {
                _titleText = value;
                // The string passed to OnPropertyChanged must match the property name exactly, or
                // bindings will not refresh; the same holds for every setter in this class.
                OnPropertyChanged("TitleText");
            }
        }

        private string _messageText;

        public string MessageText
        {
            get => _messageText;
            set
            {
                _messageText = value;
                OnPropertyChanged("MessageText");
            }
        }

        /// <summary>
        /// Set from an embedded resource only in the NeoBeat and Moyo initiated modes; every other
        /// mode clears it to null.
        /// </summary>
        private ImageSource _imageSource;

        public ImageSource Source
        {
            get => _imageSource;
            set
            {
                _imageSource = value;
                OnPropertyChanged("Source");
            }
        }

        private string _rightButtonText;

        public string RightButtonText
        {
            get => _rightButtonText;
            set
            {
                _rightButtonText = value;
                OnPropertyChanged("RightButtonText");
            }
        }

        private bool _rightButtonEnabled;

        public bool RightButtonEnabled
        {
            get => _rightButtonEnabled;
            set
            {
                _rightButtonEnabled = value;
                OnPropertyChanged("RightButtonEnabled");
            }
        }

        /// <summary>
        /// UpdateViewModelState never assigns this command, so the right button runs whatever
        /// command was last set on this instance, whatever text that mode shows.
        /// </summary>
        private System.Windows.Input.ICommand _rightButtonCommand;

        public System.Windows.Input.ICommand RightButtonCommand
        {
            get => _rightButtonCommand;
            set
            {
                _rightButtonCommand = value;
                OnPropertyChanged("RightButtonCommand");
            }
        }

        private string _leftButtonText;

        public string LeftButtonText
        {
            get => _leftButtonText;
            set
            {
                _leftButtonText = value;
                OnPropertyChanged("LeftButtonText");
            }
        }

        private bool _leftButtonEnabled;

        public bool LeftButtonEnabled
        {
            get => _leftButtonEnabled;
            set
            {
                _leftButtonEnabled = value;
                OnPropertyChanged("LeftButtonEnabled");
            }
        }

        /// <summary>
        /// False in every handled mode except MoyoFileTransferInitiated, which is the only state
        /// that shows two buttons.
        /// </summary>
        private bool _leftButtonVisible;

        public bool LeftButtonVisible
        {
            get => _leftButtonVisible;
            set
            {
                _leftButtonVisible = value;
                OnPropertyChanged("LeftButtonVisible");
            }
        }

        /// <summary>
        /// Like the right command, never assigned by UpdateViewModelState.
        /// </summary>
        private System.Windows.Input.ICommand _leftButtonCommand;

        public System.Windows.Input.ICommand LeftButtonCommand
        {
            get => _leftButtonCommand;
            set
            {
                _leftButtonCommand = value;
                OnPropertyChanged("LeftButtonCommand");
            }
        }

        private bool _progressPopupIsVisible;

        /// <summary>
        /// The notification name repeats the doubled "Is" of the property name, and bindings must
        /// use that same name.
        /// </summary>
        public bool IsProgressPopupIsVisible
        {
            get => _progressPopupIsVisible;
            set
            {
                _progressPopupIsVisible = value;
                OnPropertyChanged("IsProgressPopupIsVisible");
            }
        }

        private bool _progressBarVisible;

        public bool ProgressBarVisible
        {
            get => _progressBarVisible;
            set
            {
                _progressBarVisible = value;
                OnPropertyChanged("ProgressBarVisible");
            }
        }

        private bool _imageIsVisible;

        public bool ImageIsVisible
        {
            get => _imageIsVisible;
            set
            {
                _imageIsVisible = value;
                OnPropertyChanged("ImageIsVisible");
            }
        }

        /// <summary>
        /// Never set by UpdateViewModelState, so it keeps the last value written by other code,
        /// even after a transfer ends or fails.
        /// </summary>
        private double _progress;

        public double Progress
        {
            get => _progress;
            set
            {
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Set to "Calculating..." when a NeoBeat transfer starts and cleared to null by most other
        /// modes; MoyoFileTransferInProgress does not assign it, so it keeps its previous value
        /// there.
        /// </summary>
        private string _timeRemainingFormatted;

        public string TimeRemainingFormatted
        {
            get => _timeRemainingFormatted;
            set
            {
                _timeRemainingFormatted = value;
                OnPropertyChanged("TimeRemainingFormatted");
            }
        }

        /// <summary>
        /// Logs the mode on the calling thread, then queues the switch with
        /// Device.BeginInvokeOnMainThread so the notifications reach bound views on the UI thread.
        /// The method returns before any property has changed. A mode with no case leaves every
        /// property as it was.
        /// </summary>
        public void UpdateViewModelState(FileTransferStatus fileTransferStatus)
        {
            Log.Debug($"Transfer status changed to {fileTransferStatus.SessionFileTransferMode}", nameof(UpdateViewModelState));
            Device.BeginInvokeOnMainThread(() =>
            {
                switch (fileTransferStatus.SessionFileTransferMode)
                {
                    // Asks for the device by serial, e.g. serial "A1" gives "Please place NeoBeat
                    // A1 on the charging stand", shows the NeoBeat image and offers only an
                    // enabled Cancel button.
                    case SessionFileTransferMode.NeoBeatFileTransferInitiated:
                        TitleText = $"Please place NeoBeat {fileTransferStatus.DeviceSerialNumber} on the charging stand";
                        Source = ImageSource.FromResource("Liveborn.Tabs.SessionHistory.SessionViewer.Images.neobeat_image.png");
                        MessageText = null;
                        ImageIsVisible = true;
                        ProgressBarVisible = false;
                        IsProgressPopupIsVisible = true;
                        TimeRemainingFormatted = null;
                        RightButtonText = "Cancel";
                        RightButtonEnabled = true;
                        LeftButtonVisible = false;
                        break;
                    // The connecting and searching states differ only in title text. Both hide the
                    // progress bar and the left button and show one enabled Cancel button.
                    case SessionFileTransferMode.NeoBeatFileTransferConnecting:
                        TitleText = "Connecting to NeoBeat";
                        Source = null;
                        MessageText = null;
                        ImageIsVisible = true;
                        ProgressBarVisible = false;
                        IsProgressPopupIsVisible = true;
                        TimeRemainingFormatted = null;
                        RightButtonText = "Cancel";
                        RightButtonEnabled = true;
                        LeftButtonVisible = false;
                        break;
                    case SessionFileTransferMode.NeoBeatFileTransferSearchingForFile:
                        TitleText = "Searching for correct file. " + Environment.NewLine + Environment.NewLine + "May take some time if there is much data on the NeoBeat...";
                        Source = null;
                        MessageText = null;
                        ImageIsVisible = true;
                        ProgressBarVisible = false;
                        IsProgressPopupIsVisible = true;
                        TimeRemainingFormatted = null;
                        RightButtonText = "Cancel";
                        RightButtonEnabled = true;
                        LeftButtonVisible = false;
                        break;
                    case SessionFileTransferMode.NeoBeatFileTransferInProgress:
                        // The alias is looked up by serial; a null alias is dropped from the
                        // message. E.g. serial "123" with alias "Ward" gives "Transferring data
                        // from NeoBeat Ward(123)", and with no alias "Transferring data from
                        // NeoBeat (123)".
                        var alias = App.Settings.GetAlias(fileTransferStatus.DeviceSerialNumber);
                        // A null FileName gives "Episode found" rather than a name.
                        TitleText = fileTransferStatus.FileName == null ? "Episode found" : $"Episode {fileTransferStatus.FileName} found";
                        Source = null;
                        MessageText = alias == null ?
                            $"Transferring data from NeoBeat ({fileTransferStatus.DeviceSerialNumber})" :
                            $"Transferring data from NeoBeat {alias}({fileTransferStatus.DeviceSerialNumber})";
                        ImageIsVisible = false;
                        ProgressBarVisible = true;
                        IsProgressPopupIsVisible = true;
                        // Placeholder text shown while the progress bar replaces the image, until
                        // a real estimate is written into TimeRemainingFormatted.
                        TimeRemainingFormatted = "Calculating...";
                        RightButtonText = "Cancel";
                        RightButtonEnabled = true;
                        LeftButtonVisible = false;
                        break;
                    // Both ended modes hide the popup and clear the title, message, image and
                    // button text. RightButtonEnabled stays true and the left button is hidden.
                    case SessionFileTransferMode.NeoBeatFileTransferEnded:
                    case SessionFileTransferMode.MoyoFileTransferEnded:
                        TitleText = null;
                        Source = null;
                        MessageText = null;
                        ImageIsVisible = false;
                        ProgressBarVisible = false;
                        IsProgressPopupIsVisible = false;
                        TimeRemainingFormatted = null;
                        RightButtonText = null;
                        RightButtonEnabled = true;
                        LeftButtonVisible = false;
                        break;
                    // The only state with two buttons. The right button reads Ok but is disabled,
                    // and the left button reads Cancel and is enabled. Every later branch sets the
                    // right button's text and re-enables it, and hides the left button again.
                    case SessionFileTransferMode.MoyoFileTransferInitiated:
                        Source = ImageSource.FromResource("Liveborn.Tabs.SessionHistory.SessionViewer.Images.moyo_image.png");
                        TitleText = $"Please connect Moyo {fileTransferStatus.DeviceSerialNumber} using USB cable";
                        MessageText = null;
                        ImageIsVisible = true;
                        ProgressBarVisible = false;
                        IsProgressPopupIsVisible = true;
                        TimeRemainingFormatted = null;
                        RightButtonText = "Ok";
                        RightButtonEnabled = false;
                        LeftButtonVisible = true;
                        LeftButtonText = "Cancel";
                        LeftButtonEnabled = true;
                        break;
                    case SessionFileTransferMode.MoyoWaitingForFileSystemMount:
                        TitleText = "Moyo device found";
                        Source = null;
                        MessageText = "Waiting for files on the Moyo to be readable. Please do not disconnect the Moyo.";
                        ImageIsVisible = false;
                        ProgressBarVisible = false;
                        IsProgressPopupIsVisible = true;
                        TimeRemainingFormatted = null;
                        RightButtonText = "Cancel";
                        RightButtonEnabled = true;
                        LeftButtonVisible = false;
                        break;
                    case SessionFileTransferMode.MoyoSearchingForFile:
                        TitleText = "Searching for correct file";
                        Source = null;
                        MessageText = "Searching all the files on the Moyo for an episode matching the given date and time.";
                        ImageIsVisible = false;
                        ProgressBarVisible = false;
                        IsProgressPopupIsVisible = true;
                        TimeRemainingFormatted = null;
                        RightButtonText = "Cancel";
                        RightButtonEnabled = true;
                        LeftButtonVisible = false;
                        break;
                    case SessionFileTransferMode.MoyoFileTransferInProgress:
                        // Unlike the NeoBeat branch, FileName is interpolated without a null
                        // check, so a null name gives "Episode  found" with two spaces.
                        TitleText = $"Episode {fileTransferStatus.FileName} found";
                        Source = null;
                        MessageText = $"Transferring data from Moyo {fileTransferStatus.DeviceSerialNumber}";
                        ImageIsVisible = false;
                        ProgressBarVisible = true;
                        IsProgressPopupIsVisible = true;
                        RightButtonText = "Cancel";
                        RightButtonEnabled = true;
                        LeftButtonVisible = false;
                        break;
                    case SessionFileTransferMode.NeoBeatFileTransferFailed:
                    case SessionFileTransferMode.MoyoFileTransferFailed:
                        // Logs the mode and error text under the code "FLTRNS01" before showing
                        // them. ErrorMessage becomes the popup message, and the single right
                        // button reads Ok.
                        Log.Error($"Mode {fileTransferStatus.SessionFileTransferMode}: {fileTransferStatus.ErrorMessage}", null, "FLTRNS01", null);
                        TitleText = "Transfer failed";
                        Source = null;
                        MessageText = fileTransferStatus.ErrorMessage;
                        ImageIsVisible = false;
                        ProgressBarVisible = false;
                        IsProgressPopupIsVisible = true;
                        TimeRemainingFormatted = null;
                        RightButtonText = "Ok";
                        RightButtonEnabled = true;
                        LeftButtonVisible = false;
                        break;
                }
            });
        }
    }
}
