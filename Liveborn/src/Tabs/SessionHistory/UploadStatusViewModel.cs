/*
 * Holds the state shown by the upload status panel: internet connectivity, whether a user is
 * logged in, and several session counts. From these it derives visibility flags, a status color
 * and localized message texts. Each setter of a stored value raises PropertyChanged for itself and
 * for the derived properties that read it, so bindings refresh. A new derived property therefore
 * needs its name added to the setters it depends on. The counts are set from outside. The login
 * state is queried asynchronously when the view model is built and again on each user status
 * change, and connectivity is re-read on every Connectivity change. RefreshNumberOfRemainingFiles
 * drives the upload button.
 */
using AsyncAwaitBestPractices;
using Zalrevel.NeoBeat.Forms;
using Liveborn.Upload;
using Xamarin.Forms;

namespace Liveborn.Tabs.SessionHistory
{
	public class UploadStatusViewModel : BindableObject
	{
		bool _isConnectedToInternet;
		int _numberOfNotUploadedSessions;
		int _numberOfIncompleteSessions;
		int _numberOfSessionsMissingNeoBeatEpisodes;
		int _numberOfSessionsMissingMoyoEpisodes;
		bool _userNotLoggedIn;

		public UploadStatusViewModel()
		{
			// One provider instance serves both the first login query and the status-change
			// subscription below.
			var userProvider = DependencyService.Get<B2CUserProvider>();
			IsConnectedToInternet = App.IsOnline;

			// The continuation sets UserNotLoggedIn to the inverse of the query result.
			// SafeFireAndForget lets the constructor return without awaiting it.
			userProvider.IsUserLoggedInAsync().ContinueWith(isLoggedInTask =>
			{
				if (isLoggedInTask.IsCompleted)
				{
					UserNotLoggedIn = !isLoggedInTask.Result;
				}
			}).SafeFireAndForget();
			
			// The handler ignores the event args and re-reads App.IsOnline.
			Xamarin.Essentials.Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
			
			// On each user status change the login state is queried again. This continuation reads
			// Result only when the query did not fault.
			userProvider.SubscribeUserStatusChanged((arg1, arg2) =>
			{
				userProvider.IsUserLoggedInAsync().ContinueWith(isLoggedIn =>
				{
					if (isLoggedIn.Exception == null)
					{
						UserNotLoggedIn = !isLoggedIn.Result;
					}
				});
			});
		}


		void Connectivity_ConnectivityChanged(object sender, Xamarin.Essentials.ConnectivityChangedEventArgs e)
		{
			IsConnectedToInternet = App.IsOnline;
		}

		public bool ShowMissingDataAgreement
		{
			get
			{
				// With no logged-in user there is no agreement to check, so the row stays hidden.
				if (App.LoggedInUser == null) return false;
				return App.LoggedInUser.IsDataAgreementMissing(App.Settings);
			}
		}

		public string UploadButtonText { get; private set; }

		public bool ShowUploadButton { get; private set; }

		/// <summary>
		/// For example, remainingFiles 3 with hideUploadButton false gives
		/// "&lt;HistoryUploadFiles&gt; (3)" and shows the button, while remainingFiles 0 hides it
		/// either way. The private setters do not notify, so both notifications are raised here
		/// once both values are set.
		/// </summary>
		public void RefreshNumberOfRemainingFiles(int remainingFiles, bool hideUploadButton)
		{
			UploadButtonText = $@"{Localization.AppResources.HistoryUploadFiles} ({remainingFiles})";
			ShowUploadButton = remainingFiles > 0 && !hideUploadButton;
			OnPropertyChanged(nameof(UploadButtonText));
			OnPropertyChanged(nameof(ShowUploadButton));
		}
		
		/// <summary>
		/// Notifies the three derived properties that read connectivity.
		/// </summary>
		public bool IsConnectedToInternet
		{
			get => _isConnectedToInternet;
			set
			{
				_isConnectedToInternet = value;
				OnPropertyChanged();
                OnPropertyChanged(nameof(IsUploadPossible));
                OnPropertyChanged(nameof(MissingInternetConnection));
                OnPropertyChanged(nameof(ShowMessagePanel));
            }
		}

        /// <summary>
        /// Notifies every derived property that reads this count, including the status color and
        /// the not-logged-in warning.
        /// </summary>
        public int NumberOfNotUploadedSessions
        {
            get => _numberOfNotUploadedSessions;
            set
            {
                _numberOfNotUploadedSessions = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasNotUploadedSessions));
                OnPropertyChanged(nameof(SessionStatusColor));
                OnPropertyChanged(nameof(IsUploadPossible));
                OnPropertyChanged(nameof(ShowUserNotLoggedInWarning));
            }
        }

        public bool HasNotUploadedSessions => NumberOfNotUploadedSessions > 0;

        /// <summary>
        /// The App.Settings flag is read on each get. No setter here raises a change when only that
        /// flag changes.
        /// </summary>
        public bool HasSessionsMissingNeoBeatEpisodes => App.Settings.TransferRawDataNeoBeat && NumberOfSessionsMissingNeoBeatEpisodes > 0;
		
		public bool HasSessionsMissingMoyoEpisodes => App.Settings.TransferRawDataMoyo && NumberOfSessionsMissingMoyoEpisodes > 0;

        public int NumberOfIncompleteSessions
        {
            get => _numberOfIncompleteSessions;
            set
            {
                _numberOfIncompleteSessions = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasIncompleteSessions));
                OnPropertyChanged(nameof(IsUploadPossible));
                OnPropertyChanged(nameof(ShowMessagePanel));
                OnPropertyChanged(nameof(NumberOfIncompleteSessionsText));
            }
        }

		public string MissingInternetText => Localization.AppResources.HistoryMissingInternet;

		public string NotLoggedInText => Localization.AppResources.HistoryNotLoggedIn;

		public bool HasIncompleteSessions => NumberOfIncompleteSessions > 0;

        /// <summary>
        /// For example, online with 0 incomplete and 2 not-uploaded sessions gives true, while any
        /// incomplete session or being offline gives false.
        /// </summary>
        public bool IsUploadPossible =>
            IsConnectedToInternet && !HasIncompleteSessions && HasNotUploadedSessions;

        /// <summary>
        /// Green when nothing is waiting for upload, DeletedColor as soon as one session is.
        /// </summary>
        public Color SessionStatusColor
        {
            get
            {
                if (!HasNotUploadedSessions) return StyleGuide.QUATELINGreen;
                return StyleGuide.DeletedColor;
            }
        }

        public bool MissingInternetConnection => !IsConnectedToInternet;
        public int NumberOfSessionsMissingNeoBeatEpisodes
        {
            get => _numberOfSessionsMissingNeoBeatEpisodes;
            set
            {
                _numberOfSessionsMissingNeoBeatEpisodes = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MissingNeoBeatEpisodesText));
                OnPropertyChanged(nameof(HasSessionsMissingNeoBeatEpisodes));
                OnPropertyChanged(nameof(ShowMessagePanel));
            }
        }
		public int NumberOfSessionsMissingMoyoEpisodes
        {
            get => _numberOfSessionsMissingMoyoEpisodes;
            set
            {
                _numberOfSessionsMissingMoyoEpisodes = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MissingMoyoEpisodesText));
                OnPropertyChanged(nameof(HasSessionsMissingMoyoEpisodes));
                OnPropertyChanged(nameof(ShowMessagePanel));
            }
        }

        public bool UserNotLoggedIn
        {
            get => _userNotLoggedIn;
            set
            {
                _userNotLoggedIn = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowUserNotLoggedInWarning));
                OnPropertyChanged(nameof(ShowMessagePanel));
            }
        }

        /// <summary>
        /// The not-logged-in warning appears only if something is still waiting: a not-uploaded
        /// session or missing episodes under an enabled transfer setting.
        /// </summary>
        public bool ShowUserNotLoggedInWarning => UserNotLoggedIn && (HasNotUploadedSessions || HasSessionsMissingNeoBeatEpisodes || HasSessionsMissingMoyoEpisodes);

        /// <summary>
        /// Exactly 1 uses the unformatted single text. Any other count, 0 included, is formatted
        /// into the plural text.
        /// </summary>
        public string NumberOfIncompleteSessionsText => (NumberOfIncompleteSessions == 1 ? Localization.AppResources.HistoryXSessionsMissingInfoSingle : string.Format(Localization.AppResources.HistoryXSessionsMissingInfoPlural, NumberOfIncompleteSessions));

        /// <summary>
        /// Same singular/plural rule as NumberOfIncompleteSessionsText, applied to the NeoBeat
        /// episode count.
        /// </summary>
        public string MissingNeoBeatEpisodesText => (NumberOfSessionsMissingNeoBeatEpisodes == 1 ? Localization.AppResources.HistoryXSessionsWithoutNeoBeatEpisodesSingle : string.Format(Localization.AppResources.HistoryXSessionsWithoutNeoBeatEpisodesPlural, NumberOfSessionsMissingNeoBeatEpisodes));
        public string MissingMoyoEpisodesText => (NumberOfSessionsMissingMoyoEpisodes == 1 ? Localization.AppResources.HistoryXSessionsWithoutMoyoEpisodesSingle : string.Format(Localization.AppResources.HistoryXSessionsWithoutMoyoEpisodesPlural, NumberOfSessionsMissingMoyoEpisodes));
        /// <summary>
        /// ShowMessagePanel does not read the data agreement state, so that row shows only when
        /// another condition has already opened the panel.
        /// </summary>
        public bool ShowMessagePanel => HasIncompleteSessions || UserNotLoggedIn || MissingInternetConnection || HasSessionsMissingNeoBeatEpisodes || HasSessionsMissingMoyoEpisodes;
		/// <summary>
		/// Empty text when no user is logged in, matching ShowMissingDataAgreement returning false
		/// in that case.
		/// </summary>
		public string MissingDataAgreementText => App.LoggedInUser == null ? "" : App.LoggedInUser.GetMissingAgreementText();
	}
}
