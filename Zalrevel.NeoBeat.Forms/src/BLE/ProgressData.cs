/*
 * Mutable holder for one progress report: how far along, estimated seconds left and rate in bytes
 * per second.
 */
namespace Zalrevel.NeoBeat.Forms.BLE
{
    public class ProgressData
    {
        public ProgressData(double progress, double secondsRemaining, double bytesPerSecond)
        {
            Progress = progress;
            SecondsRemaining = secondsRemaining;
            BytesPerSecond = bytesPerSecond;
        }

        public double Progress { get; set; }
        public double SecondsRemaining { get; set; }
        public double BytesPerSecond { get; set; }
    }
}
