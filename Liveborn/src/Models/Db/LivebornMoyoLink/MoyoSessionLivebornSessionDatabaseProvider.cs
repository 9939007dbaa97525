/*
 * Builds the link database on first use and returns that instance from then on.
 */
using System;
using Xamarin.Forms;

namespace Liveborn.Models.Db.LivebornMoyoLink
{
    public static class MoyoSessionLivebornSessionDatabaseProvider
    {
        /// <summary>
        /// If the build throws, Lazy rethrows that exception on each later access.
        /// </summary>
        private static readonly Lazy<MoyoSessionLivebornSessionDatabase> _database = new Lazy<MoyoSessionLivebornSessionDatabase>(() =>
            new MoyoSessionLivebornSessionDatabase(DependencyService.Get<ISqlliteFileHelper>().GetLocalFilePath("MoyoLivebornLinks.db3")));

        public static MoyoSessionLivebornSessionDatabase Database => _database.Value;
    }
}
