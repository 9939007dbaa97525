/*
 * Runs SessionDatabase against its own database file, in a fresh GUID-named temp folder for each
 * test, and checks that saving again replaces a row. It also covers the newest-first list,
 * deleting by Guid, which sessions are offered for upload, how the not-uploaded count is
 * published, how episodes are found and uploaded, and the debrief fields. CompleteSession builds a
 * session that meets every upload requirement. Other test classes reuse it, and each test here
 * changes only the field it wants to break.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Liveborn.Models.Db;
using Xunit;

namespace Liveborn.Tests.Core
{
    public class SessionDatabaseTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "session-db-" + Guid.NewGuid())).FullName;
        private readonly SessionDatabase _db;

        public SessionDatabaseTests()
        {
            // A separate file per test instance keeps rows from one test out of another.
            _db = new SessionDatabase(Path.Combine(_folder, "sessions.db3"));
        }

        public void Dispose()
        {
            // Deleting the folder removes the database file with it.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A session with everything an upload needs: newborn, outcome, providers and observer.
        /// </summary>
        internal static DbSession CompleteSession(DateTime startUtc, bool uploaded = false)
        {
            // The id is a new GUID string, which DeleteSession later takes back as a Guid; Stop is
            // five minutes after Start.
            return new DbSession
            {
                Id = Guid.NewGuid().ToString(),
                Start = startUtc,
                Stop = startUtc.AddMinutes(5),
                Activities = "",
                HeartRates = "",
                NewbornId = "NB1",
                Outcome = 1,
                Providers = 2,
                ObserverId = "OBS",
                IsUploaded = uploaded
            };
        }

        [Fact]
        public async Task SavingASessionAgainReplacesItTheListIsNewestFirstAndDeleteTakesTheGuid()
        {
            var now = DateTime.UtcNow;
            var a = CompleteSession(now.AddDays(-2));
            var b = CompleteSession(now.AddDays(-1));
            var c = CompleteSession(now);
            // The sessions are inserted out of date order, so the check below tests sorting by
            // date and not insertion order.
            foreach (var session in new[] { a, c, b })
            {
                await _db.InsertSession(session);
            }
            a.Comments = "second save";
            // Saving again with the same id replaces the stored row, so the list still holds three
            // sessions.
            await _db.InsertSession(a);

            var sessions = await _db.GetSessionsSortedByDateDescAsync();
            Assert.Equal(new[] { c.Id, b.Id, a.Id }, sessions.Select(s => s.Id));
            Assert.Equal("second save", (await _db.GetSessionAsync(a.Id)).Comments);
            // Comparing ticks checks that Start comes back from storage at full precision.
            Assert.Equal(a.Start.Ticks, sessions[2].Start.Ticks);

            // DeleteSession returns the number of rows removed, here 1.
            Assert.Equal(1, await _db.DeleteSession(new Guid(b.Id)));
            Assert.Equal(new[] { c.Id, a.Id }, (await _db.GetSessionsSortedByDateDescAsync()).Select(s => s.Id));
        }

        [Fact]
        public async Task OnlyCompleteSessionsNotYetUploadedAreOfferedForUpload()
        {
            var now = DateTime.UtcNow;
            var waiting = CompleteSession(now);
            var uploaded = CompleteSession(now, uploaded: true);
            var noObserver = CompleteSession(now);
            // A whitespace-only observer counts as missing, and so does an outcome of -1.
            noObserver.ObserverId = " ";
            var noOutcome = CompleteSession(now);
            noOutcome.Outcome = -1;
            // A MoyoOnly session is still offered without providers (-1), but not without a
            // newborn id.
            var moyoOnly = CompleteSession(now);
            moyoOnly.MoyoOnly = true;
            moyoOnly.Providers = -1;
            var moyoOnlyWithoutNewborn = CompleteSession(now);
            moyoOnlyWithoutNewborn.MoyoOnly = true;
            moyoOnlyWithoutNewborn.NewbornId = null;
            foreach (var session in new[] { waiting, uploaded, noObserver, noOutcome, moyoOnly, moyoOnlyWithoutNewborn })
            {
                await _db.InsertSession(session);
            }

            var offered = await _db.GetNotUploadedAndCompleteSessionsAsync();
            // Both sides are sorted by id because the test does not rely on the order of the
            // query.
            Assert.Equal(new[] { waiting.Id, moyoOnly.Id }.OrderBy(id => id), offered.Select(s => s.Id).OrderBy(id => id));

            await _db.MarkSessionAsUploadedAsync(waiting.Id);
            // MarkSessionAsNotUploadedNOT153Async puts an uploaded session back among those
            // offered for upload.
            await _db.MarkSessionAsNotUploadedNOT153Async(uploaded.Id);
            offered = await _db.GetNotUploadedAndCompleteSessionsAsync();
            Assert.Equal(new[] { uploaded.Id, moyoOnly.Id }.OrderBy(id => id), offered.Select(s => s.Id).OrderBy(id => id));
        }

        [Fact]
        public async Task TheNotUploadedCountReachesItsSubscriberOnEverySaveAndRead()
        {
            var counts = new List<int>();
            _db.SubscribeNumberOfNotUploadedSessions((sender, count) => counts.Add(count));
            var first = CompleteSession(DateTime.UtcNow);
            await _db.InsertSession(first);
            await _db.InsertSession(CompleteSession(DateTime.UtcNow));
            await _db.InsertSession(CompleteSession(DateTime.UtcNow, uploaded: true));
            await _db.MarkSessionAsUploadedAsync(first.Id);
            await _db.ReadNumberOfNotUploadedSessionsAndPublishResultAsync();

            // The subscriber receives four values: 1 and 2 after the first two saves, 2 again
            // after saving an already uploaded session, and 1 after the first session is marked
            // uploaded and the count is read.
            Assert.Equal(new[] { 1, 2, 2, 1 }, counts);
        }

        [Fact]
        public async Task EpisodesAreFoundByIdAndAnUploadReachesTheirSession()
        {
            var episode = new DbEpisode { Id = Guid.NewGuid().ToString(), Created = DateTime.Now, NeoBeatEpisodeDownloaded = true };
            var session = CompleteSession(DateTime.UtcNow);
            // The session points to the episode through NeoBeatEpisodeId, which lets the upload
            // below reach the session.
            session.NeoBeatEpisodeId = episode.Id;
            await _db.InsertSession(session);
            await _db.InsertEpisode(episode);
            await _db.InsertEpisode(new DbEpisode { Id = Guid.NewGuid().ToString(), Created = DateTime.Now });
            // An unknown id gives null instead of an exception.
            Assert.Null(await _db.GetEpisodeAsync(Guid.NewGuid().ToString()));
            Assert.Equal(2, (await _db.GetNotUploadedEpisodesAsync()).Count);

            // The read publishes its result through the subscriber, so a TaskCompletionSource
            // collects the first list; TrySetResult ignores any later publication.
            var published = new TaskCompletionSource<List<DbEpisode>>();
            _db.SubscribeUploadedEpisodes((sender, episodes) => published.TrySetResult(episodes));
            await _db.MarkEpisodeAsUploadedAsync(episode.Id);
            // The call is not awaited; the result arrives in the callback, and the 30 second wait
            // makes a missing publication fail the test instead of hanging it.
            _db.ReadUploadedNeoBeatEpisodesAndPublishResult();

            var uploaded = Assert.Single(await published.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Equal(episode.Id, uploaded.Id);
            Assert.True(uploaded.NeoBeatEpisodeDownloaded);
            Assert.True((await _db.GetEpisodeAsync(episode.Id)).IsUploaded);
            // Marking the episode uploaded also sets NeoBeapEpisodeUploaded on the session linked
            // to it.
            Assert.True((await _db.GetSessionAsync(session.Id)).NeoBeapEpisodeUploaded);
            Assert.Single(await _db.GetNotUploadedEpisodesAsync());

            // Every episode becomes pending again, including the one just uploaded.
            await _db.MarkAllEpisodesNotUploaded();
            Assert.Equal(2, (await _db.GetNotUploadedEpisodesAsync()).Count);
        }

        [Fact]
        public async Task DebriefStateIsStoredOnTheSession()
        {
            var session = CompleteSession(DateTime.UtcNow);
            await _db.InsertSession(session);
            // The flag and the hint number (102) are both written to the stored session.
            await _db.ToggleDebriefPerformed(session.Id, true, 102);

            var stored = await _db.GetSessionAsync(session.Id);
            Assert.True(stored.DebriefPerformed);
            Assert.Equal(102, stored.DebriefHint);
        }
    }
}
