/*
 * Hosts a recording session. A grid stacks the header panel, a breathing selector (left out in
 * simplified mode), the activity buttons and the bottom buttons. A monitor-picker popup and a
 * full-size start button are overlaid in the same cell. View model events feed the header panel,
 * raise the reminder and inactivity dialogs, and end the session on timeout. The start button
 * leads to StartSession, and the end and cancel buttons lead through confirmations to EndSession
 * or ResetState. A language change rebuilds the whole layout.
 */
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Liveborn.Debrief;
using Liveborn.Localization;
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Tabs.SessionRegistration.BeforeStart;
using Liveborn.Views;
using Zalrevel.NeoBeat.Forms.Views;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Liveborn.Tabs.SessionRegistration
{
    public class SessionRegistrationPage : BaseContentPage
    {
        private FrontPageTopPanel _frontPageTopPanel;
        private BreathingSelector _breathingSelector;
        private ActivityButtonsPanel _activityButtonsPanel;
        private BottomButtons _bottomButtons;
        private ModalStartButton _modalStartButton;
        /// <summary>
        /// This is the default label size, cut to 65% on phones; 16 becomes 10.4. It is used for
        /// spacing as well as text.
        /// </summary>
        private static readonly double DefaultFontSize =
            Device.GetNamedSize(NamedSize.Default, typeof(Label)) * (Device.Idiom == TargetIdiom.Phone ? 0.65 : 1.0);
        /// <summary>
        /// Read once in the constructor, so rebuilds after a language change keep the same mode.
        /// </summary>
        private readonly bool _isInSimplifiedMode;
        private readonly SessionRegistrationViewModel _sessionRegistrationViewModel;
        private ChangeNeoBeat.ChangeNeoBeatPopupList _popupSelector;


        public SessionRegistrationPage()
        {
            // The view model receives the page itself and becomes the source for every string
            // binding set in InitUiComponents.
            _sessionRegistrationViewModel = new SessionRegistrationViewModel(this);
            BindingContext = _sessionRegistrationViewModel;
            On<iOS>().SetUseSafeArea(true);
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            // This must be set before InitUiComponents runs, because the layout depends on it.
            _isInSimplifiedMode = App.Settings.SimplifiedRegistrationPage;
        
            InitUiComponents();
            
            // These handlers are attached once per page; they reach the panels through the fields,
            // so after a language change they serve the new panels.
            _sessionRegistrationViewModel.NewHeartRate += (sender, heartRateParametrized) => _frontPageTopPanel.UpdateNeoBeatData(heartRateParametrized);
            _sessionRegistrationViewModel.NeoBeatDisconnected += (sender, args) => _frontPageTopPanel.ResetBpm();
            _sessionRegistrationViewModel.SessionDurationReminderShouldBeShown += (sender, args) => ShowSessionReminder();
            _sessionRegistrationViewModel.InactivityMessageShouldBeShown += (sender, args) => ShowSessionInactivityMessage();
            // The inactivity timeout ends and saves the session without asking.
            _sessionRegistrationViewModel.SessionExceededInactivityTimeout += async (sender, args) => await EndSession();

            // Each rebuild creates new panels and replaces Content, so anything held only in the
            // old panels is not carried over. Bound values come back through the bindings.
            LocalizationProvider.SubscribeToLanguageChange(sender =>
            {
                InitUiComponents();
            });
        }

        protected override void OnAppearing()
        {
            // Portrait is forced every time the page appears, not just the first time.
            DependencyService.Get<IOrientationHandler>().ForcePortrait();
            base.OnAppearing();
        }


        private void InitUiComponents()
        {
            // No margin on phones; 12 units at the sides and bottom elsewhere.
            var grid = new Grid
            {
                Margin = Device.Idiom == TargetIdiom.Phone ? 0 : new Thickness(12, 0, 12, 12),
                RowSpacing = DefaultFontSize,
                ColumnSpacing = Device.Idiom == TargetIdiom.Phone ? 0 : 20,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            // Horizontal margin equals DefaultFontSize and vertical margin is a third of it; 10.4
            // gives about 3.47 vertically.
            var panelMargin = new Thickness(DefaultFontSize, DefaultFontSize / 3);


            _frontPageTopPanel = new FrontPageTopPanel();

           
            // These string paths resolve against the page's BindingContext, which is the view
            // model.
            _frontPageTopPanel.TimeValueLabel.SetBinding(Label.TextProperty, "TimeElapsed");
            _frontPageTopPanel.NeoBeatNameLabel.SetBinding(Label.TextProperty, "ConnectedNeoBeatName");
            _frontPageTopPanel.ShowNeoBeatsButton.NeoBeatCountBadge.SetBinding(Badge.TextProperty,"NumberOfNeoBeats");
            _frontPageTopPanel.ShowNeoBeatsButton.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty,"ShowNeoBeatsButton");
            _frontPageTopPanel.ShowNeoBeatsButton.Clicked += (sender, args) => 
                _sessionRegistrationViewModel.ShowNeoBeatList();
           

            _frontPageTopPanel.Margin = new Thickness(DefaultFontSize, DefaultFontSize, DefaultFontSize, 0);
            // In simplified mode _breathingSelector stays null, which is why the other methods
            // call it with ?.
            if (!_isInSimplifiedMode)
            {
                _breathingSelector = new BreathingSelector
                {
                    Margin = panelMargin
                };
                _breathingSelector.BreathingStatusChanged += _sessionRegistrationViewModel.BreathingStatusChanged;
            }

            // Subtracts, on both sides, the top panel's margin, the panel margin and the grid
            // margin. On a 360-wide phone with DefaultFontSize 10.4 and no grid margin: 360 − 2 ×
            // 20.8 = 318.4.
            var panelWidth = App.DisplayScreenWidth - ((DefaultFontSize + panelMargin.Left + grid.Margin.Left) * 2);
            _activityButtonsPanel = new ActivityButtonsPanel((float)panelWidth, _isInSimplifiedMode)
            {
                Margin = panelMargin,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            _activityButtonsPanel.NewActivityRegistered += _sessionRegistrationViewModel.NewActivityRegistered;
            _activityButtonsPanel.NewTimeStampActivityRegistered += _sessionRegistrationViewModel.NewTimeStampActivityRegistered;

            _bottomButtons = new BottomButtons();
            _bottomButtons.CancelSessionClicked += async (sender, args) => await CancelSessionClickedAsync();
            _bottomButtons.EndSessionClicked += async (sender, args) => await EndSessionClickedAsync();

            _modalStartButton = new ModalStartButton(_sessionRegistrationViewModel.PreObservationNeoBeatSelectorViewModel);
            _modalStartButton.StartClicked += StartSession;
             

            // The rows are header, breathing selector (empty in simplified mode), the activity
            // panel taking the remaining height, and the bottom buttons.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});

            grid.Children.Add(_frontPageTopPanel, 0, 0);
            if (!_isInSimplifiedMode)
                grid.Children.Add(_breathingSelector, 0, 1);

            grid.Children.Add(_activityButtonsPanel, 0, 2);
            grid.Children.Add(_bottomButtons, 0, 3);

            // This grid has one cell, and later children draw over earlier ones, so the popup sits
            // above the layout and the start button above both.
            var containerGrid = new Grid
            {
                Margin = 0,
                RowSpacing = DefaultFontSize,
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            containerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            containerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            containerGrid.Children.Add(grid, 0,0 );
            _popupSelector = new ChangeNeoBeat.ChangeNeoBeatPopupList();
            _popupSelector.BindingContext = _sessionRegistrationViewModel.ChangeNeoBeatPopupListViewModel;
            containerGrid.Children.Add( _popupSelector ,0,0);
            _modalStartButton.VerticalOptions   = LayoutOptions.FillAndExpand;
            _modalStartButton.HorizontalOptions = LayoutOptions.FillAndExpand;
            // The start button fills the cell and covers the page until StartSession hides it.
            containerGrid.Children.Add(_modalStartButton, 0, 0);

            Content = containerGrid;
        }

        /// <summary>
        /// The view model resets at once. The screen lock call, the panel reset, re-showing the
        /// start button and the breathing reset are queued to the main thread.
        /// </summary>
        private void ResetState()
        {
            _sessionRegistrationViewModel.ResetState();
            Device.BeginInvokeOnMainThread(() =>
            {
                DependencyService.Get<IScreenLockManager>().DisableScreenLock(false);
                _frontPageTopPanel.Reset();
                _modalStartButton.IsVisible = true;
                _breathingSelector?.Reset();
            });
        }

        private async Task EndSessionClickedAsync()
        {
            if (await DisplayAlert("", AppResources.RegistrationCompleteConfirmation, AppResources.Yes, AppResources.No))
            {
                await EndSession();
            }
        }

        /// <summary>
        /// Leaving the page resets the session. This includes when EndSession pushes the session
        /// viewer.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ResetState();
        }


        /// <summary>
        /// The activity panel is ended first. A null session from the view model stops here, with
        /// nothing saved or shown. Otherwise the viewer is pushed only after the insert has
        /// completed.
        /// </summary>
        private async Task EndSession()
        {
            Log.Info("Session end");
            _activityButtonsPanel.EndSession();
            Session session = _sessionRegistrationViewModel.EndSession();
            if (session == null)
                return;

            await SessionDatabaseProvider.Database.InsertSession(new DbSession(session));
            var sessionViewerPage = new Tabs.SessionHistory.SessionViewer.SessionViewerPage(session,true);
            // Pushing the viewer makes this page disappear, which triggers ResetState through
            // OnDisappearing.
            Device.BeginInvokeOnMainThread(() => { Navigation.PushAsync(sessionViewerPage); });
        }

        /// <summary>
        /// Cancelling saves nothing; it ends the activity panel and resets.
        /// </summary>
        private async Task CancelSessionClickedAsync()
        {
            if (await DisplayAlert("", AppResources.RegistrationCancelConfirmation, AppResources.Yes, AppResources.No))
            {
                Log.Info("Session cancelled");
                _activityButtonsPanel.EndSession();
                ResetState();
            }
        }

        /// <summary>
        /// The continuation runs on a pool thread, so UI changes are queued to the main thread.
        /// Only a true result hides the start button and starts the panels; otherwise the overlay
        /// stays.
        /// </summary>
        public void StartSession(object sender, string lockedNeoBeatSerial)
        {
          
            _sessionRegistrationViewModel
                .StartSessionAsync(lockedNeoBeatSerial)
                .ContinueWith(sessionStartedTask =>
                {
                    if (sessionStartedTask.Result == true)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            _modalStartButton.IsVisible = false;
                            _breathingSelector?.Start();
                            _activityButtonsPanel.Start();
                        });
                       
                    }
                });
        }

        private void ShowSessionReminder()
        {
            // The title is formatted with the reminder interval from settings.
            var title = string.Format(AppResources.RegistrationReminderTitle, App.Settings.SessionDurationReminderAfterMinutes);
            // The dialog is shown on the main thread, and its continuation runs back on that
            // context. Any exception is logged under SRP01 instead of being awaited.
            Device.BeginInvokeOnMainThread(() =>
                DisplayAlert(title, AppResources.RegistrationReminderMessage, AppResources.RegistrationReminderCancel, AppResources.RegistrationReminderContinue)
                    .ContinueWith(async task =>
                    {
                        // True comes from the first button, which carries the Cancel text and ends
                        // the session. The Continue button registers user activity with the view
                        // model.
                        if (task.Result == true)
                            await EndSession();
                        else
                            _sessionRegistrationViewModel.RegisterUserActivity();
                    }, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap()
                    .SafeFireAndForget(ex => Log.Error("Ending the session failed", ex, "SRP01")));
        }

        private void ShowSessionInactivityMessage()
        {
            // The same minute value is formatted into both the title and the message.
            var title = string.Format(AppResources.RegistrationInactivityTitle, SessionRegistrationViewModel.InactivityTimeoutMessageMinutes);
            var message = string.Format(AppResources.RegistrationInactivityMessage, SessionRegistrationViewModel.InactivityTimeoutMessageMinutes);

            // The buttons are the other way round from the reminder: here the first button is
            // Continue.
            Device.BeginInvokeOnMainThread(() =>
                DisplayAlert(title, message, AppResources.RegistrationReminderContinue, AppResources.RegistrationReminderCancel)
                    .ContinueWith(async task =>
                    {
                        // Any answer other than Continue ends the session; Continue registers user
                        // activity. Failures are logged under SRP02.
                        if (task.Result != true)
                        {
                            await EndSession();
                            return;
                        }
                        _sessionRegistrationViewModel.RegisterUserActivity();
                    }, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap()
                    .SafeFireAndForget(ex => Log.Error("Ending the session failed", ex, "SRP02")));
        }
    }
}
