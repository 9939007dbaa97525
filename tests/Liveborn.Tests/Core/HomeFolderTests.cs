/*
 * Checks three behaviours that depend on process-wide state: settings saved in a file under HOME,
 * switching the language of both resource classes, and purging old uploaded data. Each test gets
 * its own empty folder as HOME. Dispose restores the previous HOME and deletes that folder. The
 * CoreHome collection disables parallel runs because the HOME variable and the resource cultures
 * are shared by every test in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Liveborn.Localization;
using Liveborn.Models.Db;
using Xunit;

namespace Liveborn.Tests.Core
{
    /// <summary>
    /// Tests that point HOME at a fresh folder or set the resource cultures run one at a time.
    /// </summary>
    [CollectionDefinition("CoreHome", DisableParallelization = true)]
    public class CoreHomeCollection
    {
    }

    [Collection("CoreHome")]
    public class HomeFolderTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the GUID-named folder exists and the
        /// old HOME is captured before HOME is replaced.
        /// </summary>
        private readonly string _home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// This may be null when HOME was unset; passing null to SetEnvironmentVariable in Dispose
        /// then removes the variable again.
        /// </summary>
        private readonly string _previousHome = Environment.GetEnvironmentVariable("HOME");

        public HomeFolderTests()
        {
            Environment.SetEnvironmentVariable("HOME", _home);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _previousHome);
            // The recursive delete also removes the settings file and the database that the tests
            // write into the folder.
            Directory.Delete(_home, true);
        }

        [Fact]
        public void SettingsAreReadBackByANewInstanceFromAFileInHome()
        {
            // In an empty HOME a new instance has the defaults: 30 retention days and no device
            // id.
            var settings = new LivebornSettings();
            Assert.Equal(30, settings.DataRetentionDays);
            Assert.Null(settings.DeviceId);
            settings.DataRetentionDays = 7;
            settings.DebriefEnabled = true;
            settings.DeviceId = "device-1";
            settings.SetAlias("NB0001", "Red");
            settings.SetAlias("NB0002", "Blue");
            // Saving a blank alias clears the alias for NB0002, as the Null check after the
            // restart shows.
            settings.SetAlias("NB0002", " ");
            settings.MarkNeoBeatAsHasBonded("NB0001");
            settings.Language = Language.French;

            // A second instance reads only what was written to the file, so every value asserted
            // below proves it was stored and not just held in memory.
            var restarted = new LivebornSettings();
            Assert.Equal(7, restarted.DataRetentionDays);
            Assert.True(restarted.DebriefEnabled);
            Assert.False(restarted.SimplifiedRegistrationPage);
            Assert.Equal("device-1", restarted.DeviceId);
            Assert.Equal("Red", restarted.GetAlias("NB0001"));
            Assert.Null(restarted.GetAlias("NB0002"));
            Assert.True(restarted.HasNeoBeatBeenBonded("NB0001"));
            Assert.Equal(Language.French, restarted.Language);
            Assert.True(File.Exists(Path.Combine(_home, "shared_prefs", "Settings.xml")));

            // Setting the id back to null and reading it through a fresh instance checks that
            // clearing a value is stored too.
            restarted.DeviceId = null;
            Assert.Null(new LivebornSettings().DeviceId);
        }

        [Fact]
        public void SwitchingLanguageChangesBothResourceClassesAndCallsTheSubscribers()
        {
            var calls = new List<object>();
            Action<object> onChange = sender => calls.Add(sender);
            LocalizationProvider.SubscribeToLanguageChange(onChange);
            try
            {
                LocalizationProvider.SetLanguage(Language.French);
                Assert.Equal(Language.French, LocalizationProvider.GetLanguage());
                // SetLanguage also stores the language in the settings, so a new settings instance
                // sees French.
                Assert.Equal(Language.French, new LivebornSettings().Language);
                Assert.Equal("Accueil", AppResources.MenuHome);
                Assert.Equal("Une erreur inattendue s'est produite : x", string.Format(AppResources.UnexpectedError, "x"));
                Assert.Equal("secondes", Liveborn.Debrief.Localization.AppResources.seconds);

                LocalizationProvider.SetLanguage(Language.English);
                Assert.Equal("Home", AppResources.MenuHome);
                Assert.Equal("seconds", Liveborn.Debrief.Localization.AppResources.seconds);
                // One call for each SetLanguage, French and then English.
                Assert.Equal(2, calls.Count);
                // Keeps the handler reachable until the count has been checked, so the result does
                // not depend on how the provider holds its subscribers.
                GC.KeepAlive(onChange);
            }
            finally
            {
                // Both cultures are reset in finally, so later tests start from the default
                // culture even when an assertion fails.
                AppResources.Culture = null;
                Liveborn.Debrief.Localization.AppResources.Culture = null;
            }
        }

        [Fact]
        public async Task PurgeRemovesOnlyUploadedDataOlderThanTheRetentionDays()
        {
            // With 10 retention days, the uploaded session from 11 days ago is purged, the one
            // from 9 days ago is kept, and the 40-day-old session is kept because it is not
            // uploaded.
            App.Settings.DataRetentionDays = 10;
            var db = new SessionDatabase(Path.Combine(_home, "sessions.db3"));
            var now = DateTime.UtcNow;
            var oldUploaded = SessionDatabaseTests.CompleteSession(now.AddDays(-11), uploaded: true);
            var recentUploaded = SessionDatabaseTests.CompleteSession(now.AddDays(-9), uploaded: true);
            var oldWaiting = SessionDatabaseTests.CompleteSession(now.AddDays(-40));
            foreach (var session in new[] { oldUploaded, recentUploaded, oldWaiting })
            {
                await db.InsertSession(session);
            }
            // Episodes use local time, unlike the UTC session dates, and follow the same 11, 9 and
            // 40 day pattern.
            var oldEpisode = new DbEpisode { Id = "old", Created = DateTime.Now.AddDays(-11), IsUploaded = true };
            var recentEpisode = new DbEpisode { Id = "recent", Created = DateTime.Now.AddDays(-9), IsUploaded = true };
            var waitingEpisode = new DbEpisode { Id = "waiting", Created = DateTime.Now.AddDays(-40) };
            foreach (var episode in new[] { oldEpisode, recentEpisode, waitingEpisode })
            {
                await db.InsertEpisode(episode);
            }

            await db.PurgeOldUploadedSessionsAsync();

            var kept = (await db.GetSessionsSortedByDateDescAsync()).Select(s => s.Id);
            // Newest first: the 9-day-old session comes before the 40-day-old one.
            Assert.Equal(new[] { recentUploaded.Id, oldWaiting.Id }, kept);
            Assert.Null(await db.GetEpisodeAsync("old"));
            Assert.NotNull(await db.GetEpisodeAsync("recent"));
            Assert.NotNull(await db.GetEpisodeAsync("waiting"));
        }
    }
}
