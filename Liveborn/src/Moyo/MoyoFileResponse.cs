/*
 * Carries the outcome of a Moyo file fetch. The constructor is private, so each instance comes
 * from Success or Failure. Success holds the episode and leaves ErrorMessage null. Failure holds
 * the user text and leaves MoyoData null. Both keep a log message.
 */
using Zalrevel.Moyo.Files;

namespace Liveborn.Moyo
{
    public class MoyoFileResponse
    {
        private readonly string _logMessage;

        private MoyoFileResponse(bool statusOk, MoyoEpisode moyoData, string errorMessage, string logMessage)
        {
            StatusOk = statusOk;
            MoyoData = moyoData;
            ErrorMessage = errorMessage;
            _logMessage = logMessage;
        }

        public static MoyoFileResponse Success(MoyoEpisode moyoData, string logMessage)
        {
            return new MoyoFileResponse(true, moyoData, null, logMessage);
        }

        public static MoyoFileResponse Failure(string errorMessage, string logMessage)
        {
            return new MoyoFileResponse(false, null, errorMessage, logMessage);
        }

        /// <summary>
        /// Check this before reading MoyoData or ErrorMessage, since the other one of the two is
        /// null.
        /// </summary>
        public bool StatusOk { get; }

        /// <summary>
        /// Text for the user when not StatusOk.
        /// </summary>
        public string ErrorMessage { get; }

        public MoyoEpisode MoyoData { get; }

        /// <summary>
        /// What was searched for and found, for the log.
        /// </summary>
        public string GetLogMessage()
        {
            return _logMessage;
        }
    }
}
