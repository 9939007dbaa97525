/*
 * Backs a debug settings page with flags taken from app-wide state and commands that fill or
 * change the local session databases for testing. Each command runs a static async handler that
 * works directly on the databases through their static providers, so the view model keeps no state
 * of its own.
 */
using System;
using System.Linq;
using Liveborn.Debrief;
using Liveborn.Models;
using Liveborn.Models.Db;
using Liveborn.Models.Db.LivebornMoyoLink;
using Liveborn.Models.Db.Moyo;
using Xamarin.Forms;

namespace Liveborn.Tabs.Settings.DebugPage
{
    public class DebugPageViewModel : BindableObject
    {
        public DebugPageViewModel()
        {
            ShowHistoryListManipulationSection = false;
            Insert20SessionsCommand = new Command(Insert20SessionsButtonClicked);
            ClearSessionHistoryCommand = new Command(DeleteSessionsButtonClicked);
            MarkMoyoNotUploaded = new Command(MarkNotUploadedMoyoButtonClicked);
            MarkNeoBeatNotUploaded = new Command(MarkNotUploadedNeoBeatButtonClicked);
            MarkObservationNotUploaded = new Command(MarkNotUploadedObservationButtonClicked);
        }

        /// <summary>
        /// Stored in App.Settings; the setter raises change notification so bound views update,
        /// unlike DebugRainbow, which raises none.
        /// </summary>
        public bool IsInDebugMode
        {
            get => App.Settings.IsInDebugMode;
            set
            {
                App.Settings.IsInDebugMode = value;
                OnPropertyChanged(nameof(IsInDebugMode));
            }
        }

        /// <summary>
        /// Get-only and set to false in the constructor, so it stays false for the object's
        /// lifetime.
        /// </summary>
        public bool ShowHistoryListManipulationSection { get; }
        public Command Insert20SessionsCommand { get; }
        public Command ClearSessionHistoryCommand { get; }
        public Command MarkMoyoNotUploaded { get; }
        public Command MarkObservationNotUploaded { get; }
        public Command MarkNeoBeatNotUploaded { get; }

        public bool DebugRainbow
        {
            get => App.DebugRainbow;
            set => App.DebugRainbow = value;
        }

        /// <summary>
        /// Creates 20 random sessions starting 0 to 24 days back and lasting 2 to 11 minutes; about
        /// one in four is marked downloaded, and half of those also uploaded. Example: Next() % 25
        /// = 7 puts the start seven days ago.
        /// </summary>
        private static async void Insert20SessionsButtonClicked()
        {
            var random = new Random();
            for (var i = 0; i < 20; i++)
            {
                var time = DateTime.UtcNow.AddDays(-1 * (random.Next() % 25));
                var downloaded = random.Next() % 4 == 0;
                var uploaded = downloaded && (random.Next() % 2 == 0);
                var s = new Session
                {
                    Id = Guid.NewGuid(),
                    StartUTC = time,
                    StopUTC = time.AddMinutes(2 + random.Next() % 10),
                    NeoBeatSerialNo = "JALLA" + i,
                    NeoBeapEpisodeDownloaded = downloaded,
                    NeoBeapEpisodeUploaded = uploaded,
                    ObserverId = "Jalla",
                    NewbornId = "Julla" + random.Next(),
                    Outcome = SessionOutcome.None
                };
                // Inserts are awaited one at a time, in order.
                await SessionDatabaseProvider.Database.InsertSession(new DbSession(s));
            }
        }
        
        private static async void DeleteSessionsButtonClicked()
        {
        }

        /// <summary>
        /// Loads every session, clears IsUploaded on the uploaded ones and writes each back through
        /// InsertSession.
        /// </summary>
        private static async void MarkNotUploadedObservationButtonClicked()
        {
            var all = await SessionDatabaseProvider.Database.GetSessionsSortedByDateDescAsync();
            var uploaded = all.Where(s=>s.IsUploaded);
            foreach (var history in uploaded)
            {
                history.IsUploaded = false;
                await SessionDatabaseProvider.Database.InsertSession(history);
            }
        }
        private static async void MarkNotUploadedNeoBeatButtonClicked()
        {
            await SessionDatabaseProvider.Database.MarkAllEpisodesNotUploaded();
        }
        
        /// <summary>
        /// Resets the Moyo episode store and then the Moyo–Liveborn link store, in sequence.
        /// </summary>
        private static async void MarkNotUploadedMoyoButtonClicked()
        {
            await MoyoSessionDatabaseProvider.Database.MarkAllEpisodesNotUploaded();
            await MoyoSessionLivebornSessionDatabaseProvider.Database.MarkAllEpisodesNotUploaded();
        }
    }
}
