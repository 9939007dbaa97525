using System;
using System.Threading;
using Xamarin.Forms;

namespace Liveborn.Models.Db
{
    public static class SessionDatabaseProvider
    {
        /// <summary>
        /// Opened on first use; a failed open is tried again on the next use.
        /// </summary>
        private static readonly Lazy<SessionDatabase> _database = new Lazy<SessionDatabase>(() =>
            new SessionDatabase(DependencyService.Get<ISqlliteFileHelper>().GetLocalFilePath("Sessions.db3")),
            LazyThreadSafetyMode.PublicationOnly);

        public static SessionDatabase Database => _database.Value;
    }
}
