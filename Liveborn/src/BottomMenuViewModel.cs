/*
 * Exposes the not-uploaded session count that the bottom-menu badge binds to, kept current from
 * the session database's published counts.
 */
using AsyncAwaitBestPractices;
using Liveborn.Models.Db;
using Xamarin.Forms;

namespace Liveborn
{
    public class BottomMenuViewModel : BindableObject
    {
        private int _numberOfNotUploadedSessions;

        public BottomMenuViewModel()
        {
            // Follows every count the session database publishes, starting with one read now.
            var database = SessionDatabaseProvider.Database;
            database.SubscribeNumberOfNotUploadedSessions((sender, count) => NumberOfNotUploadedSessions = count);
            database.ReadNumberOfNotUploadedSessionsAndPublishResultAsync().SafeFireAndForget();
        }

        public int NumberOfNotUploadedSessions
        {
            get => _numberOfNotUploadedSessions;
            // Raises change notifications for both derived properties as well, since they have no
            // setters of their own and bindings would otherwise keep stale text and visibility.
            set
            {
                _numberOfNotUploadedSessions = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(NumberOfNotUploadedSessionsText));
                OnPropertyChanged(nameof(NotUploadedSessionsExists));
            }
               
        }

        public string NumberOfNotUploadedSessionsText => NumberOfNotUploadedSessions.ToString();

        public bool NotUploadedSessionsExists => NumberOfNotUploadedSessions > 0;
    }
}
