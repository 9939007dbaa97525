/*
 * Checks the two Moyo SQLite databases on their own: the link table joining a Liveborn session to
 * a Moyo serial and episode, and the episode table with its upload flags and purge. Each test
 * builds its database on a file in a folder made for that test instance. xUnit makes a new
 * instance per test, and Dispose deletes the folder with its files, so no data passes between
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Liveborn.Models.Db.LivebornMoyoLink;
using Liveborn.Models.Db.Moyo;
using Xunit;

namespace Liveborn.Tests.Moyo
{
    [Collection("Start")]
    public class MoyoDatabaseTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "moyo-db-" + Guid.NewGuid())).FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Every link gets the same MoyoSessionTimeStamp string; episodeId stays null for a link
        /// whose episode has not been fetched yet.
        /// </summary>
        private static DbMoyoSessionLivebornSession Link(Guid session, string serial, string episodeId = null)
        {
            return new DbMoyoSessionLivebornSession
            {
                LivebornSessionId = session.ToString(),
                MoyoSerialNumber = serial,
                MoyoSessionTimeStamp = "20261214_101530",
                MoyoSessionId = episodeId
            };
        }

        [Fact]
        public async Task LinksAreInsertedUpdatedAndDeletedByIdWithinTheirSession()
        {
            var db = new MoyoSessionLivebornSessionDatabase(Path.Combine(_folder, "links.db3"));
            Guid session = Guid.NewGuid(), other = Guid.NewGuid();
            var kept = Link(session, "MY000001");
            var deleted = Link(session, "MY000002");
            await db.InsertMoyoLivebornLinkAsync(kept);
            await db.InsertMoyoLivebornLinkAsync(deleted);
            await db.InsertMoyoLivebornLinkAsync(Link(other, "MY000003"));
            // Inserting sets Id on the object passed in, so the test can use it later for the
            // update and the delete.
            Assert.NotEqual(0, kept.Id);
            Assert.NotEqual(kept.Id, deleted.Id);

            kept.MoyoSessionId = "episode";
            kept.MoyoSessionDownloaded = true;
            await db.UpdateMoyoLivebornLinkAsync(kept);
            // The delete goes by the link's own Id, not by session.
            await db.DeleteSessionAsync(deleted.Id);

            var links = await db.GetAllSessionAsync(session.ToString());
            var link = Assert.Single(links);
            Assert.Equal(kept.Id, link.Id);
            Assert.Equal("episode", link.MoyoSessionId);
            Assert.True(link.MoyoSessionDownloaded);
            // The table still holds two rows: the kept link and the other session's link.
            Assert.Equal(2, (await db.GetAllAsync()).Count);
        }

        [Fact]
        public async Task AnUploadedEpisodeMarksOnlyItsLinksAndSubscribersGetTheUploadedLinks()
        {
            var db = new MoyoSessionLivebornSessionDatabase(Path.Combine(_folder, "links.db3"));
            Guid session = Guid.NewGuid();
            await db.InsertMoyoLivebornLinkAsync(Link(session, "MY000001", "uploaded"));
            await db.InsertMoyoLivebornLinkAsync(Link(session, "MY000002", "waiting"));
            await db.InsertMoyoLivebornLinkAsync(Link(session, "MY000003"));
            var published = new List<List<DbMoyoSessionLivebornSession>>();
            // Every read-and-publish call sends the current list of uploaded links to this
            // handler.
            db.SubscribeNumberOfUploadedEpisodes((sender, links) => published.Add(links));

            // Only the link whose MoyoSessionId is "uploaded" is marked; the "waiting" link and
            // the one without an episode id stay unmarked.
            await db.MarkSessionAsUploadedAsync(new DbMoyoEpisode { Id = "uploaded" });
            await db.ReadNumberOfUploadedEpisodesAndPublishResult();
            await db.MarkAllEpisodesNotUploaded();
            await db.ReadNumberOfUploadedEpisodesAndPublishResult();

            // Two publishes: the first lists only MY000001, the second, after every flag is reset,
            // is empty.
            Assert.Equal(2, published.Count);
            Assert.Equal("MY000001", Assert.Single(published[0]).MoyoSerialNumber);
            Assert.Empty(published[1]);
        }

        [Fact]
        public async Task EpisodesWaitForUploadAndOnlyOldUploadedOnesArePurged()
        {
            var db = new MoyoSessionDatabase(Path.Combine(_folder, "episodes.db3"));
            DbMoyoEpisode Episode(string id, int daysAgo) => new DbMoyoEpisode { Id = id, EpisodeStartUTC = DateTime.UtcNow.AddDays(-daysAgo) };
            // The two old episodes start two days past the retention period and "recent" one day
            // ago, so only the old ones are past the cut-off.
            int retentionDays = App.Settings.DataRetentionDays;
            foreach (var episode in new[] { Episode("old", retentionDays + 2), Episode("recent", 1), Episode("old-waiting", retentionDays + 2) })
            {
                await db.InsertSession(episode);
            }

            await db.MarkSessionAsUploadedAsync("old");
            await db.MarkSessionAsUploadedAsync("recent");
            Assert.Equal(new[] { "old-waiting" }, (await db.GetNotUploadedSessionsAsync()).Select(e => e.Id));

            // The purge drops "old", which is both old and uploaded. "old-waiting" stays because
            // it was never uploaded, and "recent" because it is within retention. Resetting every
            // flag afterwards lists both survivors, sorted so the order is fixed.
            await db.PurgeOldUploadedAndNotStarredSessionsAsync();
            await db.MarkAllEpisodesNotUploaded();
            Assert.Equal(new[] { "old-waiting", "recent" }, (await db.GetNotUploadedSessionsAsync()).Select(e => e.Id).OrderBy(id => id));
        }
    }
}
