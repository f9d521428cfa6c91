using Lannoto.EndPointBackup.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.Notifications
{
    /// <summary>
    /// POCO of a response to the Restore command
    /// </summary>
    public class EventLogRestore
    {
        /// <summary>
        /// If the source was a FLR backup.
        /// </summary>
        public bool IsFlrGranular;
        /// <summary>
		/// Defines if the operation started by the command was successfull or not.
		/// </summary>
		public ResultType ResultType;
        /// <summary>
        /// Amount of files restored
        /// </summary>
        public int NumberOfFiles;
        /// <summary>
        /// Amount of directories restored
        /// </summary>
        public int NumberOfDirectories;
        /// <summary>
        /// Duration of the operation
        /// </summary>
        public string Duration;
        /// <summary>
        /// Timestamp of when the operation started
        /// </summary>
        public string StartTimestamp;
        /// <summary>
        /// Error info in case the operation failed
        /// </summary>
        public string ErrorInfo;
        /// <summary>
        /// Original space the operation uses locally.
        /// </summary>
        public string RestoreSize;
        /// <summary>
        /// Volumes that were restored
        /// </summary>
        public string VolumesMessage;
        /// <summary>
        /// Hostname of the device where the files were restored to.
        /// </summary>
        public string RestoreHost;
        /// <summary>
        /// Converts a DbResultEntry into an EventLogRestore with correct string variables
        /// </summary>
        /// <param name="resultEntry"></param>
        public EventLogRestore(ResultEntry resultEntry)
        {
            // Throws InvalidCastException unless the entry is an FlrResultEntry, so only restore
            // results may be passed in; a null entry passes the cast and fails on the next line.
            FlrResultEntry dbResultEntry = (FlrResultEntry)resultEntry;
            // Stays empty when no error text is stored, so ErrorInfo is never null.
            string errorInfo = "";
            if (!string.IsNullOrEmpty(dbResultEntry.DbErrorText))
            {
                try
                {
#pragma warning disable CS0618 
                    // Only the resolved message of the stored error info is logged.
                    errorInfo = dbResultEntry.DbErrorText.ToErrorInfo().Resolve().Message;
#pragma warning restore CS0618 
                }
                catch //we have failsafe if we get an error that is not a json error info, we should not happen, but might, if updating entires in the database.
                {
                    // Any exception from parsing or resolving falls back to the raw stored text,
                    // so the entry is still built.
                    errorInfo = dbResultEntry.DbErrorText;
                }
            }


            this.ErrorInfo = errorInfo;
            this.ResultType = dbResultEntry.Result;
            this.RestoreHost = dbResultEntry.RestoreHost;
            this.Duration = Utilities.GetReadableTimespan(dbResultEntry.Duration);
            // Restore size reuses the entry's OriginalSize; restores report no compressed figure.
            this.RestoreSize = Utilities.GetReadableSize(dbResultEntry.OriginalSize);
            this.StartTimestamp = dbResultEntry.OperationTimeStamp.ToLocalTime().ToString();
            // Every restore type other than Flr is printed as "Full" by the provider.
            this.IsFlrGranular = dbResultEntry.RestoreType == RestoreTypes.Flr;
            // Counts stay plain ints and are only formatted when the message is built.
            this.NumberOfFiles = dbResultEntry.RestoredFiles;
            this.NumberOfDirectories = dbResultEntry.RestoredDirectories;
        }
    }
}
