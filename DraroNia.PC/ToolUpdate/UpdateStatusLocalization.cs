/*
 * Maps each update status to its localised display text from the Loc resources.
 */
using System;
using DraroNia.Portable.Properties;

namespace DraroNia.PC.ToolUpdate
{
    public static class UpdateStatusLocalization
    {
        public static string ToLocalizedString(this UpdateStatus status)
        {
            switch(status) {
                case UpdateStatus.CollectingData:
                    return Loc.Collecting_data;
                case UpdateStatus.WaitingForDeviceReboot:
                    return Loc.Waiting_for_device_reboot;
                case UpdateStatus.Error:
                    return Loc.Error;
                case UpdateStatus.SendingRequest:
                    return Loc.Sending_request;
                case UpdateStatus.DownloadingUpdate:
                    return Loc.Downloading_update;
                case UpdateStatus.SendingAcknowledgment:
                    return Loc.Sending_acknowledgment;
                case UpdateStatus.StartingCopy:
                    return Loc.Starting_copy;
                case UpdateStatus.CopyingFiles:
                    return Loc.Copying_files;
                case UpdateStatus.UpdateCompleted:
                    return Loc.Update_completed;
                // A status value with no case here, such as one added to the enum later, throws
                // instead of showing blank text.
                default:
                    throw new ArgumentOutOfRangeException("status");
            }
        }
    }
}
