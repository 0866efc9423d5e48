/*
 * Lists update stages; Error is zero, and the other values rise from 1 to 100 in stage order.
 */
namespace DraroNia.PC.ToolUpdate
{
    public enum UpdateStatus
    {
        Error = 0,
        CollectingData = 1,
        SendingRequest = 6,
        DownloadingUpdate = 12,
        SendingAcknowledgment = 18,
        StartingCopy = 24,
        CopyingFiles = 30,
        WaitingForDeviceReboot = 36,
        UpdateCompleted = 100,
    }
}
