namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer
{
    /// <summary>
    /// Lets the NeoBeat and Moyo transfers push progress to the page that shows the popup.
    /// </summary>
    public interface ISessionViewerPopupCallback
    {
        /// <summary>
        /// Progress from 0 to 1.
        /// </summary>
        void OnFileTransferProgressUpdated(double progress);
    }
}
