namespace Liveborn.Moyo
{
    public interface IProgressDataUpdated
    {
        /// <summary>
        /// Called once the episode to copy is found, before any progress.
        /// </summary>
        void TransferStarted(string episodeName, string moyoSerialNumber);

        /// <summary>
        /// Share of the episode copied so far, 0.0 to 1.0.
        /// </summary>
        void OnProgressDataUpdated(double currentProgress);
    }
}
