/*
 * Picks the episode file on a mounted Moyo whose start, read from its file name, lies nearest the
 * guessed start. It copies that file in chunks with progress reports, parses it and checks its
 * serial number. Each outcome, cancellation and exceptions included, comes back as a
 * MoyoFileResponse carrying the log text built first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Liveborn.Moyo;
using Zalrevel.Moyo.Files;

[assembly: Xamarin.Forms.Dependency(typeof(Liveborn.Droid.DependencyService.MoyoFileFetcher))]
namespace Liveborn.Droid.DependencyService
{
    /// <summary>
    /// Copies one episode from a mounted Moyo's storage, where each episode file is named after its
    /// local start time (FileNameParser).
    /// </summary>
    public class MoyoFileFetcher : IMoyoFileFetcher
    {
        /// <summary>
        /// Largest single read; progress is reported once per read.
        /// </summary>
        private const int ChunkSize = 4096;

        public async Task<MoyoFileResponse> GetFilesFromMoyoDeviceAsync(DateTime episodeStartDateGuess, DateTime livebornEpisodeStart,
            string moyoSerialNumber, IProgressDataUpdated progressCallback, CancellationToken cancellationToken, string moyoMountPath)
        {
            int maxDeviationMinutes = App.Settings.MoyoMaxTimeDeviationMinutes;
            // livebornEpisodeStart appears only in this log text; the search uses the guess alone.
            string log = $"sn {moyoSerialNumber}, start {FileNameParser.GetFileNameFromDateTime(episodeStartDateGuess)}, " +
                         $"session {FileNameParser.GetFileNameFromDateTime(livebornEpisodeStart)}, max {maxDeviationMinutes} min, mount {moyoMountPath}";
            try
            {
                // Duration() makes the distance absolute, so a file starting 10 minutes early
                // beats one starting 20 minutes late. Files whose names don't parse are dropped
                // before ordering.
                var nearest = Directory.GetFiles(moyoMountPath, "*" + MoyoEpisode.FileExtension)
                    .Select(path => new { Path = path, Start = GetStartFromFileName(path) })
                    .Where(file => file.Start.HasValue)
                    .OrderBy(file => (file.Start.Value - episodeStartDateGuess).Duration())
                    .FirstOrDefault();
                if (nearest == null)
                {
                    return MoyoFileResponse.Failure("No episodes found on the Moyo.", log);
                }
                // With a 5-minute maximum, a nearest file 10 minutes off is rejected and its start
                // is named in the message.
                if ((nearest.Start.Value - episodeStartDateGuess).Duration() > TimeSpan.FromMinutes(maxDeviationMinutes))
                {
                    return MoyoFileResponse.Failure($"No episode on the Moyo started within {maxDeviationMinutes} minutes of " +
                                                    $"{episodeStartDateGuess:yyyy-MM-dd HH:mm}; the nearest started {nearest.Start.Value:yyyy-MM-dd HH:mm}.", log);
                }

                string episodeName = Path.GetFileNameWithoutExtension(nearest.Path);
                // Called only after a file has passed the time check.
                progressCallback.TransferStarted(episodeName, moyoSerialNumber);
                byte[] content;
                using (var file = File.OpenRead(nearest.Path))
                {
                    content = new byte[file.Length];
                    int copied = 0;
                    while (copied < content.Length)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A 10000-byte file reads 4096, 4096 and 1808 bytes, reporting about 0.41,
                        // 0.82 and 1.0; an empty file never enters the loop and reports nothing.
                        int read = await file.ReadAsync(content, copied, Math.Min(ChunkSize, content.Length - copied), cancellationToken).ConfigureAwait(false);
                        // A stream ending short of its length raises EndOfStreamException, which
                        // the general catch turns into a failure.
                        if (read == 0)
                        {
                            throw new EndOfStreamException();
                        }
                        copied += read;
                        progressCallback.OnProgressDataUpdated((double)copied / content.Length);
                    }
                }

                var episode = MoyoEpisode.Parse(content);
                // Checked only after the full copy, since the serial number comes from the parsed
                // content.
                if (episode.SerialNumber != moyoSerialNumber)
                {
                    return MoyoFileResponse.Failure($"The connected Moyo is {episode.SerialNumber}, not {moyoSerialNumber}.", log);
                }
                return MoyoFileResponse.Success(episode, $"{log}, copied {episodeName}");
            }
            catch (OperationCanceledException)
            {
                // Reached from the explicit check or from ReadAsync honouring the token.
                return MoyoFileResponse.Failure("Transfer cancelled.", log);
            }
            catch (Exception e)
            {
                return MoyoFileResponse.Failure($"Reading the Moyo failed: {e.Message}", log);
            }
        }

        private static DateTime? GetStartFromFileName(string path)
        {
            try
            {
                // A name that throws FormatException gives null, so that file is skipped instead
                // of failing the whole search.
                return FileNameParser.GetLocalDateFromTimeStamp(Path.GetFileNameWithoutExtension(path));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
