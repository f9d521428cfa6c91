using Lannoto.EndPointBackup.Common;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Contracts;

namespace Lannoto.EndPointBackup.Providers.Notifications
{
    /// <summary>
    /// POCO of a response to the Backup command
    /// </summary>
    public class EventLogBackup
    {
        /// <summary>
        /// Defines if the operation started by the command was successfull or not.
        /// </summary>
		public ResultType ResultType;
        /// <summary>
        /// Duration of the operation
        /// </summary>
        public string Duration;
        /// <summary>
        /// Timestamp of when the operation started to run
        /// </summary>
        public string StartTimestamp;
        /// <summary>
        /// Error info in case the operation failed
        /// </summary>
		public string ErrorInfo;
        /// <summary>
        /// Changed bytes since directories were backed up for the first time
        /// </summary>
		public string ChangedBytes;
        /// <summary>
        /// Actual space the backup operation use on the destination
        /// </summary>
		public string CompressedSize;
        /// <summary>
        /// Original space the backup operation uses locally.
        /// </summary>
		public string OriginalSize;

        /// <summary>
        /// Converts a DbResultEntry into an EventLogBackup with correct string variables
        /// </summary>
        /// <param name="resultEntry"></param>
        public EventLogBackup(ResultEntry resultEntry)
        {
            // Stays empty when no error text is stored, so ErrorInfo is never null and a Failed
            // entry gets only a blank line.
            string errorInfo = "";
            if (!string.IsNullOrEmpty(resultEntry.DbErrorText))
            {
                try
                {
#pragma warning disable CS0618 
                    // Only the resolved message of the stored error info goes into the log, not
                    // the stored text itself.
                    errorInfo = resultEntry.DbErrorText.ToErrorInfo().Resolve().Message;
#pragma warning restore CS0618 
                }
                catch //we have failsafe if we get an error that is not a json error info, we should not happen, but might, if updating entires in the database.
                {
                    // Any exception from parsing or resolving falls back to the raw stored text,
                    // so the entry is still built and the error still shows.
                    errorInfo = resultEntry.DbErrorText;
                }
            }
            this.ResultType = resultEntry.Result;
            this.ErrorInfo = errorInfo;
            // Formatted with the current culture, so the text depends on the machine's regional
            // settings.
            this.StartTimestamp = resultEntry.OperationTimeStamp.ToLocalTime().ToString();
            this.Duration = Utilities.GetReadableTimespan(resultEntry.Duration);
            // Sizes and duration are turned into readable strings here, so the provider only
            // concatenates them.
            this.ChangedBytes = Utilities.GetReadableSize(resultEntry.ChangedBytes);
            this.OriginalSize = Utilities.GetReadableSize(resultEntry.OriginalSize);
            this.CompressedSize = Utilities.GetReadableSize(resultEntry.CompressedSize);
        }
    }
}
