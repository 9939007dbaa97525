namespace Liveborn.Moyo
{
    /// <summary>
    /// Launch data from another app. MoyoStartTime is a Moyo time stamp (see FileNameParser).
    /// </summary>
    public class MoyoData
    {
        public MoyoData(string studyId, string observerId, string moyoSerialNumber, string moyoStartTime, bool startSession)
        {
            StudyId = studyId;
            ObserverId = observerId;
            MoyoSerialNumber = moyoSerialNumber;
            MoyoStartTime = moyoStartTime;
            StartSession = startSession;
        }

        public string StudyId { get; }
        public string ObserverId { get; }
        public string MoyoSerialNumber { get; }
        public string MoyoStartTime { get; }
        public bool StartSession { get; }
    }
}
