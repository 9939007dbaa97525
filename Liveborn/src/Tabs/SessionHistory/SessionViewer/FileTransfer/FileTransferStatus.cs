/*
 * Carries one transfer update: the current mode, plus the file name, device serial and error text
 * that the popup shows.
 */
namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer
{
    public class FileTransferStatus
    {
        public SessionFileTransferMode SessionFileTransferMode { get; set; }
        public string FileName { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string ErrorMessage { get; set; }
    }
}
