/*
 * Tests MoyoFileFetcher against episode files written into a temporary storage folder. The test
 * class serves as the progress listener and the time-zone provider. Each fetch passes the fixed
 * Guess time, a time five minutes before it and a serial. _calls records TransferStarted and each
 * progress value, in order, so the tests can check what the fetch reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Liveborn.Droid.DependencyService;
using Liveborn.Models.Db.Moyo;
using Liveborn.Moyo;
using Xunit;
using Zalrevel.Moyo.Files;

namespace Liveborn.Tests.Moyo
{
    [Collection("Start")]
    public class MoyoFileFetcherTests : IDisposable, IProgressDataUpdated, ITimeZoneProvider
    {
        /// <summary>
        /// Every fetch is made around this one time, and episode files are placed at offsets from
        /// it.
        /// </summary>
        private static readonly DateTime Guess = new DateTime(2026, 12, 14, 10, 0, 0);
        private readonly string _storage = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "moyo-storage-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// The first entry is "name serial" from TransferStarted, and each later one is a progress
        /// value with two decimals.
        /// </summary>
        private readonly List<string> _calls = new List<string>();

        public void Dispose()
        {
            Directory.Delete(_storage, true);
        }

        void IProgressDataUpdated.TransferStarted(string episodeName, string moyoSerialNumber) => _calls.Add($"{episodeName} {moyoSerialNumber}");

        void IProgressDataUpdated.OnProgressDataUpdated(double currentProgress) => _calls.Add(currentProgress.ToString("0.00"));

        /// <summary>
        /// DbMoyoEpisode takes this provider when it is built from fetched data.
        /// </summary>
        public string GetLocalIanaTimezoneName() => "Test";

        private string WriteEpisode(string serial, DateTime start, int samples = 10)
        {
            // The file name comes from the same FileNameParser call used to check the round trip.
            // The body's fhr line holds `samples` zeros, since a new int array is all zero.
            string name = FileNameParser.GetFileNameFromDateTime(start);
            File.WriteAllText(Path.Combine(_storage, name + MoyoEpisode.FileExtension),
                $"MOYO EPISODE 1\nserial={serial}\nstart={name}\ninterval=1\nfhr={string.Join(" ", new int[samples])}\n");
            return name;
        }

        private Task<MoyoFileResponse> FetchAsync(string serial, CancellationToken token = default)
        {
            return new MoyoFileFetcher().GetFilesFromMoyoDeviceAsync(Guess, Guess.AddMinutes(-5), serial, this, token, _storage);
        }

        [Fact]
        public async Task TheNearestEpisodeWithinTheWindowIsCopiedWithProgress()
        {
            // With a window of 10 minutes, the episodes are 9 minutes before, 5 minutes after and
            // 30 minutes after the guess. The 5-minute one is nearest, and its 3000 samples give
            // more than one progress step.
            int window = App.Settings.MoyoMaxTimeDeviationMinutes;
            WriteEpisode("MY123456", Guess.AddMinutes(-window + 1));
            string nearest = WriteEpisode("MY123456", Guess.AddMinutes(window / 2), 3000);
            WriteEpisode("MY123456", Guess.AddMinutes(window * 3));

            var response = await FetchAsync("MY123456");

            Assert.True(response.StatusOk, response.ErrorMessage);
            Assert.Equal($"{nearest} MY123456", _calls[0]);
            Assert.True(_calls.Count > 2);
            Assert.Equal("1.00", _calls[_calls.Count - 1]);
            // The link's time stamp is made from the stored episode's UTC start and must name the file again.
            var stored = new DbMoyoEpisode(response.MoyoData, Guid.NewGuid(), 1, this);
            // Converting EpisodeStartUTC back to local time must give the file name the episode
            // was read from.
            Assert.Equal(nearest, FileNameParser.GetFileNameFromDateTime(stored.EpisodeStartUTC.ToLocalTime()));
            Assert.Equal("MY123456", stored.MoyoSerialNumber);
        }

        [Fact]
        public async Task EpisodesOutsideTheWindowOrFromAnotherMoyoAreRefused()
        {
            // One minute past the window is refused before any transfer starts, so no listener
            // call is made.
            WriteEpisode("MY123456", Guess.AddMinutes(App.Settings.MoyoMaxTimeDeviationMinutes + 1));
            var tooFar = await FetchAsync("MY123456");
            Assert.False(tooFar.StatusOk);
            Assert.Empty(_calls);

            // This file is within the window but from another serial, and the error message names
            // that serial.
            WriteEpisode("MY999999", Guess);
            var otherMoyo = await FetchAsync("MY123456");
            Assert.False(otherMoyo.StatusOk);
            Assert.Contains("MY999999", otherMoyo.ErrorMessage);
        }

        [Fact]
        public async Task ACancelledFetchEndsWithAFailedResponse()
        {
            WriteEpisode("MY123456", Guess);
            // The token is already cancelled when the fetch starts; the response fails and has no
            // data.
            var response = await FetchAsync("MY123456", new CancellationToken(true));
            Assert.False(response.StatusOk);
            Assert.Null(response.MoyoData);
        }
    }
}
