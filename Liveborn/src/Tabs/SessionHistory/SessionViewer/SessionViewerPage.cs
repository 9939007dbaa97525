/*
 * Builds the summary page for one recorded session and saves or deletes it. A header, an optional
 * activity Gantt chart, the manual-input form, an optional NeoBeat raw-data section and an
 * optional Moyo section are stacked in a scroll view. A semi-transparent file-transfer progress
 * popup is laid over them. One FileTransferPopupViewModel is shared by the popup, the overlay's
 * visibility binding and both raw-data sections. Those sections report progress back through this
 * page as their popup callback. The Moyo section is loaded asynchronously and assigned later on
 * the main thread, so saving must wait for it when Moyo transfer is enabled. Saving validates the
 * Moyo entries, copies form input into the session, stores it on the device as not uploaded, and
 * navigates back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Zalrevel.BLE;
using Zalrevel.Moyo;
using Zalrevel.Moyo.Files;
using static Zalrevel.NeoBeat.Forms.Icon;
using Zalrevel.NeoBeat.Forms.Views;
using Liveborn.Debrief;
using Liveborn.Localization;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Models.Db.LivebornMoyoLink;
using Liveborn.Tabs.SessionHistory.SessionViewer.ActivityView;
using Liveborn.Tabs.SessionHistory.SessionViewer.Debrief;
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer;
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.Moyo;
using Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer.NeoBeat;
using Liveborn.Views;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using NavigationPage = Xamarin.Forms.NavigationPage;
using ScrollView = Xamarin.Forms.ScrollView;

namespace Liveborn.Tabs.SessionHistory.SessionViewer
{
    /// <summary>
    /// Passed as the callback to the NeoBeat and Moyo sections, which push transfer progress into
    /// the overlay popup through OnFileTransferProgressUpdated.
    /// </summary>
    public class SessionViewerPage : BaseContentPage, ISessionViewerPopupCallback
    {
        private readonly Session _session;
        private readonly ManualInput _manualInput;
        private readonly SessionRepository _sessionRepository;
        private readonly FileTransferPopup _progressPopup;
        private readonly FileTransferPopupViewModel _fileTransferPopupViewModel;
        /// <summary>
        /// Stays null until AddMoyoSectionAndShowLayoutAsync finishes, and is never set when Moyo
        /// transfer is disabled.
        /// </summary>
        private MoyoSection _moyoSection;

        /// <summary>
        /// Decides both whether the navigation bar is hidden and whether saving pops to the root or
        /// just one page.
        /// </summary>
        private readonly bool _newSession;
        /// <summary>
        /// Once set, later save taps return early, so a double tap cannot store the session twice.
        /// </summary>
        private bool _isSaving;

        public SessionViewerPage(Session session, bool newSession = true)
        {
            On<iOS>().SetUseSafeArea(true);
            Title = AppResources.ViewerSummaryTitle;
            _newSession = newSession;
            if (newSession)
            {
                NavigationPage.SetHasNavigationBar(this, false);
            }

            _sessionRepository = new SessionRepository();
            _session = session;
            var topLayout = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand, Margin = 0 };
            var header = new SessionViewerHeader(session, AppResources.ViewerSummaryTitle, false);
            header.DeleteIconClicked += Header_DeleteIconClicked;
            int paddingTop = 16;
            var bottomElementLayout = new StackLayout
            {
                Padding = new Thickness(0, paddingTop, 0, 0),
                Spacing = paddingTop,
                BackgroundColor = StyleGuide.GreyBackground,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // Moyo-only sessions get no Gantt chart, so activity comments can only come from
            // sessions with activities.
            if (!session.MoyoOnly)
            {
                var gantt = new SessionGanttChart(session);
                gantt.CommentChanged += GanttChart_CommentChanged;
                var ganttFrame = new Frame
                {
                    Content = gantt,
                    Visual = VisualMarker.Material,
                    HasShadow = false,
                    BackgroundColor = Color.White
                };
                if (App.IsPhone)
                {
                    ganttFrame.Padding = 2;
                }

                bottomElementLayout.Children.Add(ganttFrame);
            }

            _manualInput = new ManualInput(session);
            // The debrief summary is computed from the session's activities at tap time, so it
            // reflects edits made on this page.
            _manualInput.GotoDebriefClicked += (sender, args) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var summary = Liveborn.Debrief.Debrief.SummaryResolver.GetSummary(session.Activities);
                    var page = new DebriefPage(session, summary);
                    await Navigation.PushAsync(page);
                });
            };



            if (App.IsPhone)
            {
                _manualInput.Padding = 2;
            }
            var manualInputFrame = new Frame
            {
                Content = _manualInput,
                HasShadow = false,
                BackgroundColor = Color.White
            };
            bottomElementLayout.Children.Add(manualInputFrame);
            // Starts hidden; the overlay layer's visibility is bound to this flag, and the
            // sections toggle it during transfers.
            _fileTransferPopupViewModel = new FileTransferPopupViewModel { IsProgressPopupIsVisible = false };

            // The NeoBeat section needs both a device serial number and the NeoBeat transfer
            // setting.
            if (_session.NeoBeatSerialNo != null && App.Settings.TransferRawDataNeoBeat)
            {
                var neoBeatSection = new NeoBeatSection(_session, _session.NeoBeatSerialNo, this, _fileTransferPopupViewModel);
                var neoBeatSectionFrame = new Frame
                {
                    Content = neoBeatSection,
                    Padding = new Thickness(16, 8),
                    HasShadow = false,
                    BackgroundColor = Color.White
                };
                bottomElementLayout.Children.Add(neoBeatSectionFrame);
            }

            // With Moyo transfer on, the whole bottom block is attached only after the Moyo
            // records load, so it appears later than the header. SafeFireAndForget means the
            // constructor does not wait for it.
            if (App.Settings.TransferRawDataMoyo)
            {
                AddMoyoSectionAndShowLayoutAsync(session, topLayout, bottomElementLayout).SafeFireAndForget();
            }
            else
            {
                topLayout.Children.Add(bottomElementLayout);
            }

            var content = new ScrollView
            {
                Content = topLayout,     
                Orientation = ScrollOrientation.Vertical
            };

            var layer1 = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 0
            };
            layer1.Children.Add(header);

            layer1.Children.Add(content);

            // Both layers use the proportional rectangle (0,0,1,1) with all flags, so each fills
            // the page and the overlay covers the content.
            var layer1AndLayer2 = new AbsoluteLayout {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            layer1AndLayer2.Children.Add(layer1, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            _progressPopup = new FileTransferPopup(_fileTransferPopupViewModel);

            // The hex colour is black at about half opacity, dimming the page behind the popup.
            var layer2 = new StackLayout
            {
                BackgroundColor = Color.FromHex("#80000000"),
                Children = { _progressPopup },
                BindingContext = _fileTransferPopupViewModel
            };

            layer2.SetBinding(IsVisibleProperty, nameof(FileTransferPopupViewModel.IsProgressPopupIsVisible));
            layer1AndLayer2.Children.Add(layer2, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            // The save button goes last in layer1, below the scroll view, so it stays outside the
            // scrolling content.
            layer1.Children.Add(GetBottomButton());

            Content = layer1AndLayer2;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, including the return from the debrief page, so the form
            // shows the current debrief state.
            if (App.Settings.DebriefEnabled)
            {
                _manualInput.RefreshDebriefStatus(_session);
            }
        }

        private async void Header_DeleteIconClicked(object sender, EventArgs e)
        {
            var answer = await DisplayAlert(AppResources.ViewerSummaryDeleteTitle, AppResources.ViewerSummaryDeleteQuestion, AppResources.ViewerSummaryDelete, AppResources.Cancel);
            if (!answer)
            {
                return;
            }

            // Deletion only happens after the user confirms, and it uses the session's id.
            await _sessionRepository.Delete(_session.Id);
            //decrement the NotYetUploadedSessions counter:
            //NB : no need to decrement later if the user chooses save, because the session never will be considered uploaded.
            if (!_session.IsUploaded)
            {
                // Only sessions not yet uploaded were counted, so already-uploaded ones leave the
                // counter unchanged.
                DependencyService.Get<BottomMenuViewModel>().NumberOfNotUploadedSessions--;
            }
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PopToRootAsync();
            });
        }

        private async Task AddMoyoSectionAndShowLayoutAsync(Session session, StackLayout topLayout, StackLayout bottomElementLayout)
        {
            // Linked Moyo records are looked up by the session id as a string.
            var moyoFromDatabase = await MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllSessionAsync(session.Id.ToString());
            var viewModels = moyoFromDatabase.Select(dbMoyo => new MoyoSectionViewModel(dbMoyo)).ToList();

            // A Moyo-only session with no stored links still gets one empty entry, so the section
            // has something to fill in.
            if (session.MoyoOnly && !viewModels.Any())
            {
                viewModels.Add(new MoyoSectionViewModel(session.Id));
            }

            // A Moyo start recorded on the session adds one more entry with that serial, and with
            // a local date and a time of day truncated to whole seconds.
            if (session.MoyoStartTime != null)
            {
                var moyoSerialFromEvent = new MoyoSectionViewModel(session.Id)
                {
                    MoyoSerialNo = session.MoyoSerialNo
                };
                var timeStamp = FileNameParser.GetLocalDateFromTimeStamp(session.MoyoStartTime);
                moyoSerialFromEvent.StartDate = timeStamp;
                moyoSerialFromEvent.StartTime = new TimeSpan(timeStamp.Hour, timeStamp.Minute, timeStamp.Second);
                viewModels.Add(moyoSerialFromEvent);
            }

            // UI changes are marshalled to the main thread. Assigning _moyoSection here is what
            // lets the save button stop returning early.
            Device.BeginInvokeOnMainThread(() =>
            {
                _moyoSection = new MoyoSection(_session, viewModels, this, _fileTransferPopupViewModel);
                var moyoSectionFrame = new Frame
                {
                    Content = _moyoSection,
                    Padding = new Thickness(16, 8),
                    HasShadow = false,
                    BackgroundColor = Color.White
                };
                bottomElementLayout.Children.Add(moyoSectionFrame);
                topLayout.Children.Add(bottomElementLayout);
            });
        }

        private View GetBottomButton()
        {
            var button = new Button
            {
                Text = AppResources.ViewerSummarySave,
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = StyleGuide.QUATELINGreen,
                FontSize =
                    Device.GetNamedSize(
                        App.IsPhone ? NamedSize.Small : NamedSize.Large,
                        typeof(Button)) * 1.2f,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                HeightRequest = 75,
                CornerRadius = 0,
                Margin = 0,
                Command = new AsyncCommand(SaveButtonClickedAsync)
            };
            return button;

        }

        private async Task SaveButtonClickedAsync()
        {

            if (App.Settings.TransferRawDataMoyo)
            {
                // Until the Moyo section has loaded, the page shows none of what it saves, so the
                // tap is ignored.
                if (_moyoSection == null || !await MoyoSectionIsValid())
                {
                    return;
                }
            }


            // The guard comes after the Moyo validation, so a failed validation shows its alert
            // without locking saving.
            if (_isSaving)
            {
                return;
            }

            _isSaving = true;

            // The form's values are copied into the session before anything is persisted.
            _manualInput.UpdateSession(_session);

            if (_moyoSection != null)
            {
                await _moyoSection.SaveMoyoLivebornLinkDataAsync(_session);
            }

            // The episode's upload flag is copied only when the episode is found. Otherwise the
            // session keeps its current value.
            if (_session.NeoBeatEpisodeId != null)
            {
                var episode = await SessionDatabaseProvider.Database.GetEpisodeAsync(_session.NeoBeatEpisodeId);
                if (episode != null)
                {
                    _session.NeoBeapEpisodeUploaded = episode.IsUploaded;
                }
            }

            // Every save marks the session as not uploaded, whatever its earlier state.
            var dbSession = new DbSession(_session)
            {
                IsUploaded = false
            };
            await _sessionRepository.SaveDbSessionToDevice(dbSession);

            Log.Info("Session saved");
            // A new session leaves the whole flow back to the root; an existing one returns to the
            // previous page.
            if (_newSession)
            {
                await Navigation.PopToRootAsync();
            }
            else
            {
                await Navigation.PopAsync();
            }
        }

        private async Task<bool> MoyoSectionIsValid()
        {
            // Entries are checked in order and checking stops at the first failure, so only one
            // alert is shown. The serial number is checked before the session time, and an empty
            // list passes.
            foreach (var moyoViewModel in _moyoSection.MoyoViewModels)
            {

                if (!MoyoSerialNumberValidator.IsValid(moyoViewModel.MoyoSerialNo))
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.InvalidSerialTitle, AppResources.InvalidSerialMessage, AppResources.OK);
                    return false;
                }
                if (!moyoViewModel.MoyoSessionTimeValid)
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.MissingMoyoDateTimeTitle, AppResources.MissingMoyoDateTimeMessage, AppResources.OK);
                    return false;

                }
            }

            return true;
        }

        private void GanttChart_CommentChanged(object sender, ActivityLayoutRegistrationViewModel commentedActivity)
        {
            Log.Info("Comment on activity");
            // Activities are matched on both type and start time; if none matches, the comment is
            // dropped.
            var activity = _session.Activities.FirstOrDefault(a => a.Type == commentedActivity.ActivityType && a.Start == commentedActivity.Start);
            if (activity != null)
            {
                activity.Note = commentedActivity.Comment;
            }
        }

        /// <summary>
        /// Called by the transfer sections; it only forwards the value to the popup's progress bar.
        /// </summary>
        public void OnFileTransferProgressUpdated(double progress)
        {
            _progressPopup.ProgressBar.PublishProgress(progress);
        }

    }
}
