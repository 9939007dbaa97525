/*
 * Stores links between sessions and Moyo episodes in one SQLite table, created when the object is
 * built, and sets their uploaded flags. Uploaded links are pushed to callbacks added through
 * SubscribeNumberOfUploadedEpisodes each time ReadNumberOfUploadedEpisodesAndPublishResult runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Liveborn.Models.Db.Moyo;
using SQLite;

namespace Liveborn.Models.Db.LivebornMoyoLink
{
    /// <summary>
    /// The links between sessions and Moyo episodes.
    /// </summary>
    public class MoyoSessionLivebornSessionDatabase
    {
        private readonly SQLiteAsyncConnection _connection;
        /// <summary>
        /// Multicast delegate: each subscribe adds a callback, and a callback added twice is called
        /// twice.
        /// </summary>
        private Action<object, List<DbMoyoSessionLivebornSession>> _uploadedEpisodesRead;

        public MoyoSessionLivebornSessionDatabase(string dbPath)
        {
            _connection = new SQLiteAsyncConnection(dbPath);
            // Blocks until the table exists, so every later query can rely on it; a failure
            // surfaces here as an AggregateException.
            _connection.CreateTableAsync<DbMoyoSessionLivebornSession>().Wait();
        }

        public Task<List<DbMoyoSessionLivebornSession>> GetAllAsync()
        {
            return _connection.Table<DbMoyoSessionLivebornSession>().ToListAsync();
        }

        public Task<List<DbMoyoSessionLivebornSession>> GetAllSessionAsync(string livebornSessionId)
        {
            // Returns an empty list when the session has no links.
            return _connection.Table<DbMoyoSessionLivebornSession>().Where(l => l.LivebornSessionId == livebornSessionId).ToListAsync();
        }

        /// <summary>
        /// Sets link.Id to the new row's id.
        /// </summary>
        public Task InsertMoyoLivebornLinkAsync(DbMoyoSessionLivebornSession link)
        {
            return _connection.InsertAsync(link);
        }

        public Task UpdateMoyoLivebornLinkAsync(DbMoyoSessionLivebornSession link)
        {
            // Rows are matched by Id, so the link must already carry the id set by
            // InsertMoyoLivebornLinkAsync.
            return _connection.UpdateAsync(link);
        }

        public Task DeleteSessionAsync(int id)
        {
            return _connection.DeleteAsync<DbMoyoSessionLivebornSession>(id);
        }

        public Task MarkSessionAsUploadedAsync(DbMoyoEpisode moyoEpisode)
        {
            // Marks every link pointing at the episode; links whose MoyoSessionId is still null
            // never match.
            return _connection.ExecuteAsync("UPDATE DbMoyoSessionLivebornSession SET MoyoSessionUploaded = 1 WHERE MoyoSessionId = ?", moyoEpisode.Id);
        }

        public Task MarkAllEpisodesNotUploaded()
        {
            return _connection.ExecuteAsync("UPDATE DbMoyoSessionLivebornSession SET MoyoSessionUploaded = 0");
        }

        /// <summary>
        /// Hands the uploaded links to every subscriber.
        /// </summary>
        public async Task ReadNumberOfUploadedEpisodesAndPublishResult()
        {
            var uploaded = await _connection.Table<DbMoyoSessionLivebornSession>().Where(l => l.MoyoSessionUploaded).ToListAsync();
            // With no subscriber the read still runs and its result is dropped.
            _uploadedEpisodesRead?.Invoke(this, uploaded);
        }

        public void SubscribeNumberOfUploadedEpisodes(Action<object, List<DbMoyoSessionLivebornSession>> callback)
        {
            _uploadedEpisodesRead += callback;
        }
    }
}
