/*
 * Builds the Moyo episode database on first use and returns that instance from then on; a failed
 * build is rethrown on each later access.
 */
using System;
using Xamarin.Forms;

namespace Liveborn.Models.Db.Moyo
{
    public static class MoyoSessionDatabaseProvider
    {
        private static readonly Lazy<MoyoSessionDatabase> _database = new Lazy<MoyoSessionDatabase>(() =>
            new MoyoSessionDatabase(DependencyService.Get<ISqlliteFileHelper>().GetLocalFilePath("MoyoEpisodes.db3")));

        public static MoyoSessionDatabase Database => _database.Value;
    }
}
