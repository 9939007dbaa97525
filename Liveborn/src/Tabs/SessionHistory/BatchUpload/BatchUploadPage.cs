/*
 * Builds the batch upload page: a status line, one row per pending item and an upload button. Each
 * time the page appears, LoadItemsAsync rebuilds the rows and their upload delegates from the
 * databases, keeping only the kinds the user is approved for. The button then runs every delegate
 * in turn with one ID token from a silent sign-in. Rows and delegates share one order, so each
 * delegate fills its own row's progress bar. App.IsUploading stops a second batch from starting
 * while one runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Liveborn.Localization;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Models.Db.Moyo;
using Liveborn.Upload;
using Liveborn.Views;
using Microsoft.Identity.Client;
using Xamarin.Forms;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Forms.Views;
using ProgressBar = Zalrevel.NeoBeat.Forms.Views.ProgressBar;

namespace Liveborn.Tabs.SessionHistory.BatchUpload
{
    /// <summary>
    /// Lists the complete sessions, NeoBeat episodes and Moyo episodes not yet uploaded, of the kinds
    /// the signed-in user has approved, and uploads them one at a time, each with its progress bar.
    /// A failed upload stops the batch and leaves the rest for later.
    /// </summary>
    public class BatchUploadPage : BaseContentPage
    {
        private readonly UploadManager _uploadManager;
        private readonly B2CUserProvider _userProvider;
        private readonly StackLayout _itemsLayout;
        private readonly Button _uploadButton;
        private readonly NeoLabel _statusLabel;
        /// <summary>
        /// One delegate per row, added in the same order as the rows; each takes the ID token and
        /// uploads one item.
        /// </summary>
        private readonly List<Func<string, Task>> _uploads = new List<Func<string, Task>>();

        public BatchUploadPage()
        {
            _uploadManager = DependencyService.Get<UploadManager>();
            _userProvider = DependencyService.Get<B2CUserProvider>();
            Title = AppResources.HistoryUploadFiles;
            BackgroundColor = Color.White;

            _statusLabel = new NeoLabel(App.IsPhone);
            _itemsLayout = new StackLayout();
            _uploadButton = new Button { Text = AppResources.HistoryUploadFiles, IsEnabled = false };
            // UploadAllAsync catches its own upload errors, so this handler only logs what escapes
            // it.
            _uploadButton.Clicked += (sender, e) => UploadAllAsync().SafeFireAndForget(ex => Log.Error("Batch upload failed", ex, "BUP02"));

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = App.IsPhone ? 8 : 20,
                    Children = { _statusLabel, _itemsLayout, _uploadButton }
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Reloading on each appearance picks up items saved or uploaded since the page was
            // last shown.
            LoadItemsAsync().SafeFireAndForget(ex => Log.Error("Loading the upload list failed", ex, "BUP03"), true);
        }

        private async Task LoadItemsAsync()
        {
            // Rows and delegates are cleared together so the two lists stay in step.
            _itemsLayout.Children.Clear();
            _uploads.Clear();
            LivebornUser user = App.LoggedInUser ?? await App.GetLoggedInUserAsync();
            if (user == null)
            {
                _statusLabel.Text = App.IsOnline ? AppResources.HistoryNotLoggedIn : AppResources.HistoryMissingInternet;
                _uploadButton.IsEnabled = false;
                return;
            }

            // Sessions, then NeoBeat episodes, then Moyo episodes are added, and the uploads later
            // run in this same order.
            if (user.ApprovedLiveBorn)
            {
                foreach (DbSession session in await SessionDatabaseProvider.Database.GetNotUploadedAndCompleteSessionsAsync())
                {
                    // Session uploads are given no progress reporter, so their bar fills only when
                    // the upload finishes.
                    AddItem(session.GetDisplayName(), session.GetUploadSize(),
                        (token, progress) => _uploadManager.InitiateUploadOfSessionsAsync(new List<DbSession> { session }, token));
                }
            }
            if (user.ApprovedNeoBeat)
            {
                foreach (DbEpisode episode in await SessionDatabaseProvider.Database.GetNotUploadedEpisodesAsync())
                {
                    AddItem($"{AppResources.Neobeat} {episode.GetDisplayName()}", episode.GetUploadSize(),
                        (token, progress) => _uploadManager.InitiateUploadOfEpisodesAsync(new List<DbEpisode> { episode }, token, progress));
                }
            }
            if (user.ApprovedMoyo)
            {
                foreach (DbMoyoEpisode moyoEpisode in await MoyoSessionDatabaseProvider.Database.GetNotUploadedSessionsAsync())
                {
                    // The Moyo row's size is the length of its Base64 utility data, or 0 when that
                    // is null; a size of 0 shows a full bar at the first report.
                    AddItem($"{AppResources.MoyoData} {moyoEpisode.MoyoSerialNumber} {moyoEpisode.EpisodeStartUTC.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
                        moyoEpisode.UtilityDataContentBase64?.Length ?? 0,
                        (token, progress) => _uploadManager.InitiateUploadOfMoyoEpisodeAsync(new[] { moyoEpisode }, token, progress));
                }
            }
            _statusLabel.Text = $"{AppResources.HistoryUploadFiles} ({_uploads.Count})";
            _uploadButton.IsEnabled = _uploads.Count > 0;
        }

        /// <summary>
        /// Adds a row with the item's name and a progress bar filled by the bytes sent against the
        /// item's upload size.
        /// </summary>
        private void AddItem(string name, long size, Func<string, IProgress<long>, Task> upload)
        {
            var progressBar = new ProgressBar();
            _itemsLayout.Children.Add(new StackLayout { Children = { new NeoLabel(App.IsPhone) { Text = name }, progressBar } });
            _uploads.Add(async token =>
            {
                // Bytes sent divided by size, capped at 1. For example, 500 of 2000 bytes gives
                // 0.25, and a size of 0 gives 1.
                var progress = new Progress<long>(bytes => progressBar.PublishProgress(size > 0 ? Math.Min(1, (double)bytes / size) : 1));
                await upload(token, progress);
                // Fills the bar even when the upload reported no progress.
                progressBar.PublishProgress(1);
            });
        }

        private async Task UploadAllAsync()
        {
            // A click while App.IsUploading is set does nothing.
            if (App.IsUploading)
            {
                return;
            }
            App.IsUploading = true;
            _uploadButton.IsEnabled = false;
            try
            {
                // When offline, sign-in is skipped; a null result from the silent sign-in also
                // ends here with the not-logged-in text.
                AuthenticationResult authResult = App.IsOnline ? await _userProvider.GetAuthenticationResultSilentAsync() : null;
                if (authResult == null)
                {
                    _statusLabel.Text = App.IsOnline ? AppResources.HistoryNotLoggedIn : AppResources.HistoryMissingInternet;
                    return;
                }
                foreach (Func<string, Task> upload in _uploads)
                {
                    // Uploads run strictly one after another, all with the same token.
                    await upload(authResult.IdToken);
                }
                _statusLabel.Text = AppResources.DataTransferred;
            }
            catch (Exception e)
            {
                Log.Error("Batch upload failed", e, "BUP01");
                _statusLabel.Text = string.Format(AppResources.UnexpectedError, e.Message);
            }
            finally
            {
                // Cleared in every case, including the early return when no token was obtained.
                App.IsUploading = false;
            }
        }
    }
}
