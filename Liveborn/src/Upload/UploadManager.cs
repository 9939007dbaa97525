/*
 * Sends locally stored records of three kinds to a backend through a shared HttpClient, then marks
 * each accepted record as uploaded in its local database. The public entry points check that the
 * device is online and a user is logged in, get a token silently, and pass it to an Initiate
 * method that posts the records one at a time. StartUploadIfLoggedIn chains all three uploads
 * according to the user's approvals, purges old data and raises NewDataUploaded. The static
 * App.IsUploading flag is set by each background method and cleared in its finally block, so a
 * call made while the flag is set returns at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Liveborn.Upload;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Models.Db.LivebornMoyoLink;
using Liveborn.Models.Db.Moyo;
using Newtonsoft.Json;

namespace Liveborn.Upload
{
    public class UploadManager
    {
        /// <summary>
        /// Raised at the end of StartUploadIfLoggedIn with the total number of items uploaded in
        /// that run, which may be zero.
        /// </summary>
        public event EventHandler<int> NewDataUploaded;

        private readonly HttpClient _httpClient;
        private readonly B2CUserProvider _userProvider;

        public UploadManager()
        {
            // Both dependencies are resolved once here and reused for every request this instance
            // makes.
            _userProvider = Xamarin.Forms.DependencyService.Get<B2CUserProvider>();
            _httpClient = HttpClientResolver.GetHttpClient();
        }

        /// <summary>
        /// Sessions are sent one at a time as buffered JSON, and each accepted one is marked
        /// uploaded and has its Guid collected. A failed request throws out of the loop, so later
        /// sessions in the list are not tried in this call, and the caller's catch handles the
        /// exception.
        /// </summary>
        internal async Task<List<Guid>> InitiateUploadOfSessionsAsync(List<DbSession> sessions, string authToken)
        {
            AssertTokenIsOk(authToken);

            var uploadedList = new List<Guid>();
            foreach (DbSession session in sessions)
            {
                // For MoyoOnly sessions, Start and Stop are overwritten with DateTime.MinValue
                // before sending. This changes the caller's objects as well as the payload.
                if (session.MoyoOnly)
                {
                    session.Start = DateTime.MinValue;
                    session.Stop = session.Start;
                }

                if (await UploadEntityAsync(session, "Observation", authToken))
                {
                    await SessionDatabaseProvider.Database.MarkSessionAsUploadedAsync(session.Id);
                    uploadedList.Add(new Guid(session.Id));
                }
            }
            // Once the loop completes, this refreshes the published count of sessions not yet
            // uploaded.
            await SessionDatabaseProvider.Database.ReadNumberOfNotUploadedSessionsAndPublishResultAsync();

            return uploadedList;
        }

        private static void AssertTokenIsOk(string authToken)
        {
            // Null, empty, whitespace-only and the "NO_TOKEN" marker are all rejected with
            // ArgumentNullException before any request is made.
            if (string.IsNullOrWhiteSpace(authToken) || authToken.Equals("NO_TOKEN"))
            {
                throw new ArgumentNullException(nameof(authToken));
            }
            Log.Debug("Token is OK", "AssertTokenIsOk");
        }

        /// <summary>
        /// Episodes are streamed one at a time with progress, and the returned count includes only
        /// the accepted ones. As with sessions, a failing request throws and ends the loop.
        /// </summary>
        internal async Task<int> InitiateUploadOfEpisodesAsync(List<DbEpisode> episodes, string authToken, IProgress<long> progressReporter)
        {
            AssertTokenIsOk(authToken);

            var numberOfSuccessfullyUploaded = 0;
            foreach (DbEpisode episode in episodes)
            {
                if (await StreamingUpload.PostStreamAsync(episode, "NeoBeatEpisode", authToken, _httpClient, progressReporter))
                {
                    await SessionDatabaseProvider.Database.MarkEpisodeAsUploadedAsync(episode.Id);
                    numberOfSuccessfullyUploaded++;
                }
            }
            SessionDatabaseProvider.Database.ReadUploadedNeoBeatEpisodesAndPublishResult();
            return numberOfSuccessfullyUploaded;
        }

        /// <summary>
        /// Unlike the other two loops, each Moyo episode has its own try/catch. A failed send is
        /// logged with the user name, payload length and start-time/serial tag, and the remaining
        /// episodes are still tried.
        /// </summary>
        internal async Task<int> InitiateUploadOfMoyoEpisodeAsync(IEnumerable<DbMoyoEpisode> moyoSessions, string authToken, IProgress<long> progressReporter = null)
        {
            AssertTokenIsOk(authToken);

            var uploadedSuccessfully = 0;
            foreach (DbMoyoEpisode moyoSession in moyoSessions)
            {
                try
                {
                    bool success = await StreamingUpload.PostStreamAsync(moyoSession, "MoyoEpisode", authToken, _httpClient, progressReporter);
                    Log.Debug($"Upload of Moyo episode {moyoSession.Id} complete. Success = {success}", "InitiateUploadOfMoyoEpisodeAsync");
                    if (success)
                    {
                        // An accepted episode is marked uploaded in two stores: its own table and
                        // the link table. If the second call throws, the first mark remains and
                        // the episode is not counted.
                        await MoyoSessionDatabaseProvider.Database.MarkSessionAsUploadedAsync(moyoSession.Id);
                        Log.Debug($"Moyo episode marked as uploaded.", "InitiateUploadOfMoyoEpisodeAsync");
                        await MoyoSessionLivebornSessionDatabaseProvider.Database.MarkSessionAsUploadedAsync(moyoSession);
                        Log.Debug($"Moyo-Liveborn link marked as uploaded.", "InitiateUploadOfMoyoEpisodeAsync");
                        uploadedSuccessfully++;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("moyo_upload", ex, "MUL01", new Dictionary<string, string>
                    {
                        {"usr", App.LoggedInUser?.UserName },
                        {"len", moyoSession.UtilityDataContentBase64?.Length.ToString() },
                        {"time_sn", $"{moyoSession.EpisodeStartUnixTime}_{moyoSession.MoyoSerialNumber}" }
                    });
                }

            }
            Log.Debug($"Finished uploading all Moyo data.", "InitiateUploadOfMoyoEpisodeAsync");

            // The uploaded count is published once every episode has been tried.
            MoyoSessionLivebornSessionDatabaseProvider.Database.ReadNumberOfUploadedEpisodesAndPublishResult();
            Log.Debug($"Finished notifying about changes to Moyo upload status", "InitiateUploadOfMoyoEpisodeAsync");

            return uploadedSuccessfully;
        }

        /// <summary>
        /// Serializes the whole entity to one string with UTC dates and posts it, with no progress
        /// reporting, unlike StreamingUpload. A non-success status throws, so the method only ever
        /// returns true.
        /// </summary>
        private async Task<bool> UploadEntityAsync<T>(T entity, string endpointSuffix, string authToken)
        {
            var settings = new JsonSerializerSettings
            {
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };
            var json = JsonConvert.SerializeObject(entity, settings);
            Log.Debug("Serialized object to send.", "UploadEntityAsync");
            var request = new HttpRequestMessage(HttpMethod.Post, endpointSuffix)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            request.Headers.Add("Authorization", "Bearer " + authToken);
            var response = await _httpClient.SendAsync(request, CancellationToken.None);
            response.EnsureSuccessStatusCode();
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Upper bound of the window searched by TryToFixMissingUploadsNOT153Async; the window
        /// reaches ten days back from it.
        /// </summary>
        private static readonly DateTime NOT153Date = new DateTime(2020, 01, 20, 14, 00, 00, DateTimeKind.Utc);

        public async Task<List<Guid>> UploadCompleteSessionsInBackgroundIfLoggedInAsync()
        {
            // Returns null, not an empty list, when the flag is already set; StartUploadIfLoggedIn
            // counts null as 0.
            if (App.IsUploading)
            {
                return null;
            }
            App.IsUploading = true;
            try
            {
                if (await IsOnlineAndLoggedInAsync())
                {
                    // This runs before pending sessions are read, so any sessions it marks as not
                    // uploaded are picked up by the query just below.
                    await TryToFixMissingUploadsNOT153Async();

                    List<DbSession> notUploadedSessionsExcludingIncomplete = await SessionDatabaseProvider.Database.GetNotUploadedAndCompleteSessionsAsync();

                    // A token is requested only when there is something to send.
                    if (notUploadedSessionsExcludingIncomplete.Count > 0)
                    {
                        Microsoft.Identity.Client.AuthenticationResult authResult = await _userProvider.GetAuthenticationResultSilentAsync();
                        if (authResult != null)
                        {
                            Log.Debug("Starting upload of session(s).", "UploadCompleteSessionsInBackgroundIfLoggedInAsync");
                            List<Guid> uploadedList = await InitiateUploadOfSessionsAsync(notUploadedSessionsExcludingIncomplete, authResult.IdToken);
                            Log.Debug($"Uploaded {notUploadedSessionsExcludingIncomplete.Count} session(s).", "UploadCompleteSessionsInBackgroundIfLoggedInAsync");
                            await SessionDatabaseProvider.Database.ReadNumberOfNotUploadedSessionsAndPublishResultAsync();
                            return uploadedList;
                        }
                    }
                }

                // This is reached when the device is offline, no user is logged in, nothing is
                // pending or no token was returned. Each case gives null, as the failure path
                // below does.
                return null;
            }
            catch (Exception e)
            {
                Log.Error("Background upload failed", e, "BU01");
                return null;
            }
            finally
            {
                App.IsUploading = false;
            }
        }

        private async Task TryToFixMissingUploadsNOT153Async()
        {
            // The scan runs only while this setting is false. It is set to true after the first
            // pass, even when no session matched, so later calls skip the scan.
            if (!App.Settings.HasMarkedPotentiallyFailedObservationsAsNotUploadedNOT153)
            {
                List<DbSession> sessions = await SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync();
                // Selects sessions flagged as uploaded whose Start lies strictly inside the ten
                // days before NOT153Date, excluding both ends.
                var sessionIds = sessions.Where(s => s.IsUploaded && s.Start < NOT153Date && s.Start > NOT153Date.AddDays(-10))
                    .Select(s => s.Id).ToList();

                foreach (var sessionId in sessionIds)
                {
                    await SessionDatabaseProvider.Database.MarkSessionAsNotUploadedNOT153Async(sessionId);
                }

                App.Settings.HasMarkedPotentiallyFailedObservationsAsNotUploadedNOT153 = true;
                Log.Info("marked_not_uploaded_NOT153", new Dictionary<string, string>
                {
                    { "observations", sessionIds.Count.ToString() }
                }, "TryToFixMissingUploadsNOT153Async");
            }
        }

        /// <summary>
        /// Uses the same guard and checks as the session upload, but returns 0 on every early exit
        /// or failure and passes no progress reporter.
        /// </summary>
        public async Task<int> UploadCompleteEpisodesInBackgroundIfLoggedInAsync()
        {
            if (App.IsUploading)
            {
                return 0;
            }
            App.IsUploading = true;
            try
            {
                if (!await IsOnlineAndLoggedInAsync())
                    return 0;

                List<DbEpisode> notUploadedEpisodes = await SessionDatabaseProvider.Database.GetNotUploadedEpisodesAsync();
                if (notUploadedEpisodes.Count <= 0)
                    return 0;

                Microsoft.Identity.Client.AuthenticationResult authResult = await _userProvider.GetAuthenticationResultSilentAsync();
                if (authResult == null)
                    return 0;

                Log.Debug("Starting upload of episode(s).", "UploadCompleteEpisodesInBackgroundIfLoggedInAsync");
                int numberOfUploadedEpisodes = await InitiateUploadOfEpisodesAsync(notUploadedEpisodes, authResult.IdToken, null);
                Log.Debug($"Uploaded {numberOfUploadedEpisodes} episode(s).", "UploadCompleteEpisodesInBackgroundIfLoggedInAsync");

                return numberOfUploadedEpisodes;
            }
            catch (Exception e)
            {
                Log.Error("Background upload failed", e, "BU02");
                return 0;
            }
            finally
            {
                App.IsUploading = false;
            }
        }

        /// <summary>
        /// Login is checked first, through the user provider, even when the device is offline; the
        /// result combines it with App.IsOnline.
        /// </summary>
        private async Task<bool> IsOnlineAndLoggedInAsync()
        {
            var loggedIn = await _userProvider.IsUserLoggedInAsync();
            return App.IsOnline && loggedIn;
        }

        /// <summary>
        /// Follows the same pattern as the episode upload, for Moyo data, with any exception logged
        /// under its own code and turned into 0.
        /// </summary>
        public async Task<int> UploadCompleteMoyoSessionsInBackgroundIfLoggedInAsync()
        {
            if (App.IsUploading)
            {
                return 0;
            }
            App.IsUploading = true;
            try
            {
                if (!await IsOnlineAndLoggedInAsync())
                {
                    return 0;
                }

                List<DbMoyoEpisode> notUploadedSessions = await MoyoSessionDatabaseProvider.Database.GetNotUploadedSessionsAsync();
                if (notUploadedSessions.Count <= 0)
                {
                    return 0;
                }

                Microsoft.Identity.Client.AuthenticationResult authResult = await _userProvider.GetAuthenticationResultSilentAsync();
                if (authResult == null)
                {
                    return 0;
                }

                Log.Debug("Starting upload of moyo session(s).", "UploadCompleteMoyoSessionsInBackgroundIfLoggedInAsync");
                int numberOfUploadedSessions = await InitiateUploadOfMoyoEpisodeAsync(notUploadedSessions, authResult.IdToken);
                Log.Debug($"Uploaded {numberOfUploadedSessions} moyo session(s).", "UploadCompleteMoyoSessionsInBackgroundIfLoggedInAsync");

                return numberOfUploadedSessions;
            }
            catch (Exception e)
            {
                Log.Error("Background upload failed", e, "BU03");
                return 0;
            }
            finally
            {
                App.IsUploading = false;
            }
        }

        /// <summary>
        /// Fetches the backend's record of the current user with a GET to the User endpoint and
        /// deserializes the JSON. Any failure, including a non-success status, is logged and gives
        /// null, and so do being offline or having no token.
        /// </summary>
        public async Task<LivebornUser> GetLoggedInUserAsync()
        {
            try
            {
                if (await IsOnlineAndLoggedInAsync())
                {
                    Microsoft.Identity.Client.AuthenticationResult authResult =
                        await _userProvider.GetAuthenticationResultSilentAsync();

                    if (authResult != null)
                    {
                        Log.Debug($"Getting logged in user from backend {_httpClient.BaseAddress}User", "GetLoggedInUserAsync");
                        var request = new HttpRequestMessage(HttpMethod.Get, "User");
                        request.Headers.Add("Authorization", "Bearer " + authResult.IdToken);
                        var response = await _httpClient.SendAsync(request, CancellationToken.None);
                        response.EnsureSuccessStatusCode();
                        if (response.IsSuccessStatusCode)
                        {
                            string json = await response.Content.ReadAsStringAsync();
                            Log.Debug("User json:", "GetLoggedInUserAsync");
                            Log.Debug(json, "GetLoggedInUserAsync");
                            return JsonConvert.DeserializeObject<LivebornUser>(json);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to get logged in user", e, "LU01");
            }

            return null;
        }

        /// <summary>
        /// Runs each upload the logged-in user is approved for, in the order sessions, episodes,
        /// Moyo, and adds up their counts. Each callee sets and clears App.IsUploading itself, so
        /// the check here only skips the run when an upload was already in progress on entry.
        /// </summary>
        public async Task<int> StartUploadIfLoggedIn()
        {
            var uploaded = 0;

            if (App.LoggedInUser != null && !App.IsUploading)
            {
                if (App.LoggedInUser.ApprovedLiveBorn)
                {
                    // A null list from the session upload counts as 0.
                    uploaded += (await UploadCompleteSessionsInBackgroundIfLoggedInAsync())?.Count ?? 0;
                }

                if (App.LoggedInUser.ApprovedNeoBeat)
                {
                    uploaded += await UploadCompleteEpisodesInBackgroundIfLoggedInAsync();
                }

                if (App.LoggedInUser.ApprovedMoyo)
                {
                    uploaded += await UploadCompleteMoyoSessionsInBackgroundIfLoggedInAsync();
                }
            }

            //Clean DB after uploading to server
            await MoyoSessionDatabaseProvider.Database.PurgeOldUploadedAndNotStarredSessionsAsync();
            // Purging and the count refresh run even when no one is logged in or an upload was
            // already in progress, so old uploaded data is cleared on every call.
            await SessionDatabaseProvider.Database.PurgeOldUploadedSessionsAsync();
            await SessionDatabaseProvider.Database.ReadNumberOfNotUploadedSessionsAndPublishResultAsync(); //Otherwise the count is not decreased

            // Listeners receive the total even when it is 0.
            NewDataUploaded?.Invoke(this, uploaded);
            return uploaded;
        }
    }
}
