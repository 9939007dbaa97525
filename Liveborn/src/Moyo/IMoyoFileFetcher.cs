using System;
using System.Threading;
using System.Threading.Tasks;

namespace Liveborn.Moyo
{
    public interface IMoyoFileFetcher
    {
        /// <summary>
        /// Finds on the mounted Moyo storage the episode of the given Moyo that started nearest
        /// episodeStartDateGuess (local time) within LivebornSettings.MoyoMaxTimeDeviationMinutes,
        /// and copies it. Never throws: failures and cancelling come back as a response that is not
        /// StatusOk.
        /// </summary>
        Task<MoyoFileResponse> GetFilesFromMoyoDeviceAsync(DateTime episodeStartDateGuess, DateTime livebornEpisodeStart,
            string moyoSerialNumber, IProgressDataUpdated progressCallback, CancellationToken cancellationToken, string moyoMountPath);
    }
}
