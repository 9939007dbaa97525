/*
 * Holds copied Moyo episodes in one SQLite table, tracks which have been uploaded and deletes old
 * uploaded ones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;

namespace Liveborn.Models.Db.Moyo
{
    /// <summary>
    /// The Moyo episodes copied to this device.
    /// </summary>
    public class MoyoSessionDatabase
    {
        private readonly SQLiteAsyncConnection _connection;

        public MoyoSessionDatabase(string dbPath)
        {
            _connection = new SQLiteAsyncConnection(dbPath);
            // Blocks until the table exists so later calls can rely on it.
            _connection.CreateTableAsync<DbMoyoEpisode>().Wait();
        }

        public Task InsertSession(DbMoyoEpisode episode)
        {
            // Id is the primary key, so inserting an Id already stored fails.
            return _connection.InsertAsync(episode);
        }

        public Task<List<DbMoyoEpisode>> GetNotUploadedSessionsAsync()
        {
            return _connection.Table<DbMoyoEpisode>().Where(e => !e.IsUploaded).ToListAsync();
        }

        public Task MarkSessionAsUploadedAsync(string moyoEpisodeId)
        {
            // An Id not in the table changes no row.
            return _connection.ExecuteAsync("UPDATE DbMoyoEpisode SET IsUploaded = 1 WHERE Id = ?", moyoEpisodeId);
        }

        public Task MarkAllEpisodesNotUploaded()
        {
            return _connection.ExecuteAsync("UPDATE DbMoyoEpisode SET IsUploaded = 0");
        }

        /// <summary>
        /// Deletes uploaded episodes that started more than LivebornSettings.DataRetentionDays ago
        /// (no episode is starred in this app).
        /// </summary>
        public Task PurgeOldUploadedAndNotStarredSessionsAsync()
        {
            // Both sides are UTC. With 30 retention days, an uploaded episode that started 31 days
            // ago is deleted and one from 29 days ago is kept; episodes not uploaded stay at any
            // age.
            var oldest = DateTime.UtcNow.AddDays(-App.Settings.DataRetentionDays);
            return _connection.Table<DbMoyoEpisode>().DeleteAsync(e => e.IsUploaded && e.EpisodeStartUTC < oldest);
        }
    }
}
