using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace Liveborn.Models.Db
{
    /// <summary>
    /// The sessions and NeoBeat episodes kept on this device. Start is stored as UTC ticks and
    /// Created as local ticks, as the records hold them.
    /// </summary>
    public class SessionDatabase
    {
        private readonly SQLiteAsyncConnection _connection;
        private Action<object, List<DbEpisode>> _uploadedEpisodesRead;
        private Action<object, int> _numberOfNotUploadedSessionsRead;

        public SessionDatabase(string dbPath)
        {
            _connection = new SQLiteAsyncConnection(dbPath);
            _connection.CreateTableAsync<DbSession>().Wait();
            _connection.CreateTableAsync<DbEpisode>().Wait();
        }

        /// <summary>
        /// Adds the session or replaces the one with its Id, then publishes the new count of
        /// sessions not uploaded.
        /// </summary>
        public async Task InsertSession(DbSession session)
        {
            await _connection.InsertOrReplaceAsync(session);
            await ReadNumberOfNotUploadedSessionsAndPublishResultAsync();
        }

        public Task<DbSession> GetSessionAsync(string sessionId)
        {
            return _connection.FindAsync<DbSession>(sessionId);
        }

        public Task<int> DeleteSession(Guid id)
        {
            return _connection.DeleteAsync<DbSession>(id.ToString());
        }

        public Task<List<DbSession>> GetSessionsSortedByDateDescAsync()
        {
            return _connection.Table<DbSession>().OrderByDescending(s => s.Start).ToListAsync();
        }

        public async Task<List<DbSession>> GetNotUploadedAndCompleteSessionsAsync()
        {
            var notUploaded = await _connection.Table<DbSession>().Where(s => !s.IsUploaded).ToListAsync();
            return notUploaded.Where(s => s.IsComplete).ToList();
        }

        public Task ToggleDebriefPerformed(string sessionId, bool debriefPerformed, int debriefHint)
        {
            return _connection.ExecuteAsync("UPDATE DbSession SET DebriefPerformed = ?, DebriefHint = ? WHERE Id = ?", debriefPerformed, debriefHint, sessionId);
        }

        /// <summary>
        /// Sets only the flag, so a changed copy of the session in memory is not written back.
        /// </summary>
        public Task MarkSessionAsUploadedAsync(string sessionId)
        {
            return _connection.ExecuteAsync("UPDATE DbSession SET IsUploaded = 1 WHERE Id = ?", sessionId);
        }

        public Task MarkSessionAsNotUploadedNOT153Async(string sessionId)
        {
            return _connection.ExecuteAsync("UPDATE DbSession SET IsUploaded = 0 WHERE Id = ?", sessionId);
        }

        public async Task ReadNumberOfNotUploadedSessionsAndPublishResultAsync()
        {
            var count = await _connection.Table<DbSession>().Where(s => !s.IsUploaded).CountAsync();
            _numberOfNotUploadedSessionsRead?.Invoke(this, count);
        }

        public void SubscribeNumberOfNotUploadedSessions(Action<object, int> callback)
        {
            _numberOfNotUploadedSessionsRead += callback;
        }

        /// <summary>
        /// Deletes uploaded sessions that started, and uploaded episodes that were copied, more
        /// than LivebornSettings.DataRetentionDays ago.
        /// </summary>
        public async Task PurgeOldUploadedSessionsAsync()
        {
            var retentionDays = App.Settings.DataRetentionDays;
            var oldestStart = DateTime.UtcNow.AddDays(-retentionDays);
            var oldestCreated = DateTime.Now.AddDays(-retentionDays);
            await _connection.ExecuteAsync("DELETE FROM DbSession WHERE IsUploaded = 1 AND Start < ?", oldestStart);
            await _connection.ExecuteAsync("DELETE FROM DbEpisode WHERE IsUploaded = 1 AND Created < ?", oldestCreated);
        }

        public Task InsertEpisode(DbEpisode episode)
        {
            return _connection.InsertAsync(episode);
        }

        /// <summary>
        /// Null when there is no episode with that Id.
        /// </summary>
        public Task<DbEpisode> GetEpisodeAsync(string episodeId)
        {
            return _connection.FindAsync<DbEpisode>(episodeId);
        }

        public Task<List<DbEpisode>> GetNotUploadedEpisodesAsync()
        {
            return _connection.Table<DbEpisode>().Where(e => !e.IsUploaded).ToListAsync();
        }

        /// <summary>
        /// Also marks the episode uploaded on its session, which the history reads.
        /// </summary>
        public async Task MarkEpisodeAsUploadedAsync(string episodeId)
        {
            await _connection.ExecuteAsync("UPDATE DbEpisode SET IsUploaded = 1 WHERE Id = ?", episodeId);
            await _connection.ExecuteAsync("UPDATE DbSession SET NeoBeapEpisodeUploaded = 1 WHERE NeoBeatEpisodeId = ?", episodeId);
        }

        public Task MarkAllEpisodesNotUploaded()
        {
            return _connection.ExecuteAsync("UPDATE DbEpisode SET IsUploaded = 0");
        }

        /// <summary>
        /// Started and not awaited; the subscribers get the uploaded episodes with only Id,
        /// IsUploaded and NeoBeatEpisodeDownloaded read.
        /// </summary>
        public void ReadUploadedNeoBeatEpisodesAndPublishResult()
        {
            _connection.QueryAsync<DbEpisode>("SELECT Id, IsUploaded, NeoBeatEpisodeDownloaded FROM DbEpisode WHERE IsUploaded = 1")
                .ContinueWith(read => _uploadedEpisodesRead?.Invoke(this, read.Result), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void SubscribeUploadedEpisodes(Action<object, List<DbEpisode>> callback)
        {
            _uploadedEpisodesRead += callback;
        }
    }
}
