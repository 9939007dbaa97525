namespace Liveborn.Tabs.SessionHistory.SessionViewer.FileTransfer
{
    /// <summary>
    /// Steps of a NeoBeat or Moyo transfer; each gives the file-transfer popup its state.
    /// </summary>
    public enum SessionFileTransferMode
    {
        NeoBeatFileTransferInitiated,
        NeoBeatFileTransferConnecting,
        NeoBeatFileTransferSearchingForFile,
        NeoBeatFileTransferInProgress,
        NeoBeatFileTransferEnded,
        NeoBeatFileTransferFailed,
        MoyoFileTransferInitiated,
        MoyoWaitingForFileSystemMount,
        MoyoSearchingForFile,
        MoyoFileTransferInProgress,
        MoyoFileTransferEnded,
        MoyoFileTransferFailed
    }
}
