/*
 * Shows the session history screen: an upload status panel, the list of stored sessions, a bottom
 * menu, and a loading overlay over the upper row. Each time the page appears it subscribes to
 * upload notifications, reloads all sessions and their Moyo links from the local databases into
 * cell view models, refreshes the upload counts and then starts an upload. One semaphore
 * serialises reloads, uploads and count refreshes, so none of them reads the session list while
 * another is rebuilding it. Tapping a row loads the full session and opens the viewer page.
 */
using Zalrevel.BLE;
using Liveborn.Localization;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Models.Db.LivebornMoyoLink;
using Liveborn.Tabs.SessionHistory.BatchUpload;
using Liveborn.Upload;
using Liveborn.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Liveborn.Tabs.SessionHistory
{
    public class SessionHistoryPage : BaseContentPage
    {
        /// <summary>
        /// Replaced with a new list on each reload and read by UpdateUploadStatus.
        /// </summary>
        private List<SessionHistoryListViewCellViewModel> _sessions;
        private readonly Grid _loadingOverlay;
        private readonly UploadStatusViewModel _uploadStatus;
        /// <summary>
        /// Kept between reloads so that a count-only refresh can reuse the last value without
        /// querying the database.
        /// </summary>
        private int _moyoEpisodesNotUploaded;
        /// <summary>
        /// Initial and maximum count are both one, so it acts as a lock held by LoadDataAsync, by
        /// UploadDataAsync and by the count refresh in UploadManagerOnNewDataUploaded.
        /// </summary>
        private readonly SemaphoreSlim _dataLoadingSemaphore = new SemaphoreSlim(1, 1);
        private readonly UploadManager _uploadManager;
        private readonly SessionHistoryListView _listView;
        public SessionHistoryPage()
        {
            On<iOS>().SetUseSafeArea(true);

            _uploadManager = DependencyService.Get<UploadManager>();
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);

            _sessions = new List<SessionHistoryListViewCellViewModel>();
            
            _uploadStatus = new UploadStatusViewModel();

            Title = AppResources.SessionHistoryHeader;
            
            BackgroundColor = Color.White;

            var stackLayout = new StackLayout
            {
                BackgroundColor = Color.White,
                Margin = new Thickness(SessionHistoryListViewCell.Padding, 0),
                Spacing = 16
            };

            var uploadStatusPanel = new UploadStatusPanel(_uploadStatus);
            uploadStatusPanel.UploadClicked += OnUploadStatusOnUploadClicked;
            stackLayout.Children.Add(uploadStatusPanel);

            _listView = new SessionHistoryListView();
            _listView.ObservationTapped += ListOfSessions_ItemTapped;
            stackLayout.Children.Add(_listView);

            _loadingOverlay = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = StyleGuide.GreyBackground,
                Opacity = .9
            };

            _loadingOverlay.Children.Add(new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    new ActivityIndicator
                    {
                        IsRunning = true,
                        VerticalOptions = LayoutOptions.Center
                    },
                    new Zalrevel.NeoBeat.Forms.Views.NeoLabel(App.IsPhone)
                    {
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        Text = AppResources.SessionHistoryLoading
                    }
                }
            });
            
            Grid grid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(stackLayout, 0, 0);
            grid.Children.Add(new BottomMenu(BottomMenu.MenuItem.History), 0, 1);
            // Added without a row, so it sits in row 0 over the status panel and list while the
            // bottom menu stays uncovered.
            grid.Children.Add(_loadingOverlay);
            Content = grid;
        }

        /// <summary>
        /// Receives upload notifications only while the page is shown, because OnAppearing
        /// subscribes and OnDisappearing unsubscribes.
        /// </summary>
        private async void UploadManagerOnNewDataUploaded(object sender, int numberOfNewDataEntitiesUploaded)
        {
            if (numberOfNewDataEntitiesUploaded > 0)
            {
                // Only refresh the data from database when stuff was actually uploaded
                await Task.Run(async () => { await LoadDataAsync(false); });
            }
            else
            {
                // It can happen if upload is disabled, that we need to refresh however; the counts
                // wait for a running reload so they never read its half-built list.
                await _dataLoadingSemaphore.WaitAsync();
                try
                {
                    UpdateUploadStatus(false);
                }
                finally
                {
                    _dataLoadingSemaphore.Release();
                }
            }
        }

        private async void OnUploadStatusOnUploadClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new BatchUploadPage());
        }

        protected override async void OnAppearing()
        {
            // Paired with the unsubscribe in OnDisappearing, so repeated appearances do not stack
            // handlers.
            _uploadManager.NewDataUploaded += UploadManagerOnNewDataUploaded;
            
            base.OnAppearing();
            // The reload is awaited before the upload starts, so the first counts shown reflect
            // the database before this upload. Here true is passed as the hide flag, while
            // refreshes after uploads pass false.
            await Task.Run(async () => { await LoadDataAsync(true); });

            await Task.Run(UploadDataAsync);
        }

        protected override void OnDisappearing()
        {
            _uploadManager.NewDataUploaded -= UploadManagerOnNewDataUploaded;
            base.OnDisappearing();
        }

        private async Task UploadDataAsync()
        {
            try
            {
                // The lock is held for the whole upload, so a reload requested meanwhile waits
                // until the upload ends.
                await _dataLoadingSemaphore.WaitAsync();
                
                await _uploadManager.StartUploadIfLoggedIn();
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the await in OnAppearing does not throw.
                Log.Error("Failed during uploading", e, "HPL05");
            }
            finally
            {
                _dataLoadingSemaphore.Release();
            }
        }

        private async Task LoadDataAsync(bool hideUploadButton)
        {
            Log.Debug("Wait for semaphore");
            // Taken before the try, so the finally only releases a semaphore that this call holds.
            await _dataLoadingSemaphore.WaitAsync();
            Log.Debug("Acquired semaphore");

            Device.BeginInvokeOnMainThread(() =>
            {
                _loadingOverlay.IsVisible = true;
            });
           
            try
            {
                // Emptied at the start of each reload and filled only after every view model has
                // its Moyo data; at that point it is handed to the list view.
                _sessions = new List<SessionHistoryListViewCellViewModel>();

                var sessionsInDb = await SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync();

                // Each view model picks its observation and NeoBeat icons in its constructor here.
                // The sessions arrive newest first and keep that order.
                var allSessionHistoryViewModels = 
                    sessionsInDb.Select(s => new SessionHistoryListViewCellViewModel(s)).ToList();

                Log.Debug($"Found {allSessionHistoryViewModels.Count} sessions in sqlite.");

                var allMoyoLinks = await MoyoSessionLivebornSessionDatabaseProvider.Database.GetAllAsync();

                // Counts every downloaded, not-uploaded Moyo link, including links whose session is
                // not in the loaded list.
                _moyoEpisodesNotUploaded = allMoyoLinks.Count(m => m.MoyoSessionDownloaded && m.MoyoSessionUploaded == false);
                
                allSessionHistoryViewModels.ForEach(sessionViewModel =>
                {
                    // Links are matched to a session by LivebornSessionId equal to the view model
                    // Id. A session with no match gets MoyoWasUsed false and no Moyo icon.
                    var moyoLinksForSession =
                        allMoyoLinks.Where(moyoLink => moyoLink.LivebornSessionId == sessionViewModel.Id);
                    UpdateViewModelWithMoyoData(sessionViewModel, moyoLinksForSession);
                });

                _sessions.AddRange(allSessionHistoryViewModels);
                _listView.SetData(_sessions);

                Device.BeginInvokeOnMainThread(() =>
                {
                    _loadingOverlay.IsVisible = false;
                });

                // Called while the semaphore is still held, so the counts read the finished list.
                UpdateUploadStatus(hideUploadButton);
            }
            catch (Exception e)
            {
                Log.Error("Failed updating data", e, "LDF03");
                // A failed reload hides the overlay too, so the page stays usable.
                Device.BeginInvokeOnMainThread(() =>
                {
                    _loadingOverlay.IsVisible = false;
                });
            }
            finally
            {
                Log.Debug("Releasing mutex");
                _dataLoadingSemaphore.Release();
            }
        }

        /// <summary>
        /// Three links with two downloaded give MissingMoyoEpisodes true and both All flags false,
        /// so the icon is red. All three downloaded but one not uploaded gives the grey icon, and
        /// all downloaded and uploaded gives the grey cloud. With no links the flags are left
        /// untouched.
        /// </summary>
        private void UpdateViewModelWithMoyoData(SessionHistoryListViewCellViewModel sessionListViewCellViewModel,
            IEnumerable<DbMoyoSessionLivebornSession> moyoLinksForSession)
        {
            var moyoSessions = moyoLinksForSession.ToList();

            sessionListViewCellViewModel.MoyoWasUsed = moyoSessions.Any();
            if (sessionListViewCellViewModel.MoyoWasUsed)
            {
                sessionListViewCellViewModel.MissingMoyoEpisodes = moyoSessions.Any(moyoLink => !moyoLink.MoyoSessionDownloaded);

                sessionListViewCellViewModel.AllMoyoEpisodesDownloaded = !sessionListViewCellViewModel.MissingMoyoEpisodes;

                sessionListViewCellViewModel.AllMoyoEpisodesUploaded = sessionListViewCellViewModel.AllMoyoEpisodesDownloaded &&
                                                                       moyoSessions.All(moyoLink => moyoLink.MoyoSessionUploaded);
            }
            
            // Recomputes the icon that the constructor set before these fields were known.
            sessionListViewCellViewModel.UpdateMoyoStatusImageSource();
        }

        /// <summary>
        /// Must run under the semaphore, since it reads _sessions, which LoadDataAsync replaces.
        /// </summary>
        private void UpdateUploadStatus(bool hideUploadButton)
        {
            _uploadStatus.NumberOfSessionsMissingMoyoEpisodes =
                _sessions.Count(s => s.MissingMoyoEpisodes);
            _uploadStatus.NumberOfIncompleteSessions = _sessions.Count(s => s.IsNotComplete);
            _uploadStatus.NumberOfNotUploadedSessions = _sessions.Count(s => s.IsUploaded == false);

            _uploadStatus.NumberOfSessionsMissingNeoBeatEpisodes =
                _sessions.Count(s => s.NeoBeatEpisodeDownloaded == false &&
                                     string.IsNullOrEmpty(s.NeoBeatSerialNo) == false);

            var episodeNotUploadedCount =
                _sessions.Count(s => s.NeoBeatEpisodeDownloaded && s.NeoBeatEpisodeUploaded == false);

            // Complete sessions that are not uploaded
            var sessionNotUploadedCount =
                _uploadStatus.NumberOfNotUploadedSessions - _uploadStatus.NumberOfIncompleteSessions;

            // Remaining files are the NeoBeat episodes downloaded but not uploaded, plus the Moyo
            // episodes downloaded but not uploaded, plus the session difference above; for example
            // 1 + 2 + (5 - 2) = 6.
            var sumOfSessionsThatAreNotUploaded = episodeNotUploadedCount + _moyoEpisodesNotUploaded + sessionNotUploadedCount;
            _uploadStatus.RefreshNumberOfRemainingFiles(sumOfSessionsThatAreNotUploaded, hideUploadButton);
        }

        /// <summary>
        /// The list view must raise ObservationTapped with a cell view model as Item, because the
        /// cast below throws otherwise.
        /// </summary>
        private void ListOfSessions_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Shown at once to block more taps while the session loads; hidden again after
            // navigation, or when the load fails.
            _loadingOverlay.IsVisible = true;

            var selectedItem = (SessionHistoryListViewCellViewModel)e.Item;

            LoadSessionFromDatabaseAndGotoViewerPage(selectedItem).SafeFireAndForget(ex => Device.BeginInvokeOnMainThread(() => _loadingOverlay.IsVisible = false));
        }

        private async Task LoadSessionFromDatabaseAndGotoViewerPage(SessionHistoryListViewCellViewModel vm)
        {
            var sRepo = new SessionRepository();
            var session = await sRepo.GetSessionAsync(vm.Id); 
            var sessionViewerPage = new SessionViewer.SessionViewerPage(session, false);
            // The push and the hiding of the overlay are marshalled to the main thread. The
            // overlay is hidden only after the push completes, so it covers the page until the
            // viewer is shown.
            Device.BeginInvokeOnMainThread(async () =>  
            {
                await Navigation.PushAsync(sessionViewerPage);
                _loadingOverlay.IsVisible = false;
            });
        }
    }
}
