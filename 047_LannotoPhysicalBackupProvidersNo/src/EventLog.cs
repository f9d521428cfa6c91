using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;

namespace Lannoto.PhysicalBackup.Providers.Notifications
{
    /// <summary>
    /// Class that holds information about a backup operation
    /// </summary>
    public class EventLogBackup
    {
        //ctor
        public EventLogBackup(ResultEntry resultEntry)
        {
            //extract error information from JSON
            string errorInfoToShow = "";
            // When DbErrorText cannot be parsed or resolved, the raw text is shown instead, so a
            // bad error payload never fails the constructor.
            if (!string.IsNullOrEmpty(resultEntry.DbErrorText))
            {
                try
                {
                    errorInfoToShow = resultEntry.DbErrorText.ToErrorInfo().Resolve().Message;
                }
                catch
                {
                    errorInfoToShow = resultEntry.DbErrorText;
                }
            }

            this.ResultType = resultEntry.Result;
            this.ErrorInfo = errorInfoToShow;
            // Stored as local-time text in the current culture, so entries show the agent
            // machine's clock.
            this.StartTimestamp = resultEntry.OperationTimeStamp.ToLocalTime().ToString();
            this.Duration = Utilities.GetReadableTimespan(resultEntry.Duration);
            this.ChangedSize = Utilities.GetReadableSize(resultEntry.ChangedBytes);
            this.CompressedSize = Utilities.GetReadableSize(resultEntry.CompressedSize);
        }

        //backup result
        public ResultType ResultType;

        //duration string representation
        public string Duration;

        //start timestamp string representation
        public string StartTimestamp;

        //general error
        public string ErrorInfo;

        //changed size string representation
        public string ChangedSize;

        //compressed size string representation
        public string CompressedSize;
    }

    /// <summary>
    /// Class that holds information about a restore operation
    /// </summary>
    public class EventLogRestore
    {
        //ctor
        public EventLogRestore(ResultEntry resultEntry)
        {
            string errorInfoToShow = "";
            // resultEntry must be a RestoreResultEntry; any other entry makes this cast throw
            // InvalidCastException before any field is set.
            var restoreEntry = (RestoreResultEntry)resultEntry;
            if (!string.IsNullOrEmpty(resultEntry.DbErrorText))
            {
                try
                {
                    errorInfoToShow = resultEntry.DbErrorText.ToErrorInfo().Resolve().Message;
                }
                catch
                {
                    errorInfoToShow = resultEntry.DbErrorText;
                }
            }
            string volumesMessage = "";
            int numberOfVolumesOperated = 0;
            if (restoreEntry.OperatingVolumes != null)
            {

                // Every volume is counted, including those without a drive letter, so
                // NumberOfVolumes can exceed the letters listed.
                for (var i = 0; i < restoreEntry.OperatingVolumes.Count; i++)
                {
                    var volume = restoreEntry.OperatingVolumes[i];
                    var volumeLetter = volume.VolumeLetter;
                    if (!string.IsNullOrEmpty(volumeLetter))
                    {
                        // Each letter gets a leading space and its colon becomes a comma, e.g.
                        // "C:" and "D:" give " C, D,".
                        volumesMessage = volumesMessage + " " + volumeLetter.Replace(":", ",");
                    }
                    numberOfVolumesOperated++;
                }
                volumesMessage = volumesMessage.TrimEnd();
                if (!string.IsNullOrEmpty(volumesMessage))
                {
                    // The last character, expected to be the comma from the final colon, becomes a
                    // period: " C, D," turns into " C, D.". The leading space is kept because the
                    // event text appends this directly after "drive letter(s)".
                    volumesMessage = volumesMessage.Remove(volumesMessage.Length - 1) + ".";
                }
            }

            this.ErrorInfo = errorInfoToShow;
            this.ResultType = resultEntry.Result;
            this.Duration = Utilities.GetReadableTimespan(resultEntry.Duration);
            this.OriginalSize = Utilities.GetReadableSize(resultEntry.OriginalSize);
            this.CompressedSize = Utilities.GetReadableSize(resultEntry.CompressedSize);
            this.StartTimestamp = resultEntry.OperationTimeStamp.ToLocalTime().ToString();
            this.IsRestoreToVirtualDisks = restoreEntry.RestoreType == RestoreTypes.RestoreVolumeAsVirtualDisk;
            this.NumberOfVolumes = numberOfVolumesOperated;
            this.VolumesMessage = volumesMessage;
            this.RestoreHost = restoreEntry.RestoreHost;
        }

        //restore result
        public ResultType ResultType;

        //is restore as VHD(x)(true) or a 'Full' server restore?
        public bool IsRestoreToVirtualDisks;

        //duration string representation
        public string Duration;

        //start timestamp string representation
        public string StartTimestamp;

        //general error
        public string ErrorInfo;

        //original size string representation
        public string OriginalSize;

        //compressed size string representation
        public string CompressedSize;

        //volumes operated and info where they were restored
        public string VolumesMessage;

        //destimation host chosen by user
        public string RestoreHost;

        //number of volumes that were restored
        public int NumberOfVolumes;
    }
}
