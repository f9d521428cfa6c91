/*
 * Holds the display strings for one operation's notification e-mail and builds them from a
 * ResultEntry. Times are shown in the machine's local zone and sizes and durations in readable
 * form, and error codes are resolved to messages where possible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.PhysicalBackup.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.Notifications.Templates
{
    /// <summary>
    /// What an operation's e-mail shows, as display text.
    /// </summary>
    public class AosCopyNotifInfo
    {
        public bool Success { get; set; }
        public bool Aborted { get; set; }
        public string ErrorInfo { get; set; }
        /// <summary>
        /// Starts as an empty list, so WriteOperation can enumerate it even when it is never
        /// assigned.
        /// </summary>
        public List<string> ExtendedErrors { get; set; } = new List<string>();
        public string StartTimestamp { get; set; }
        public string EndTimestamp { get; set; }
        public string Duration { get; set; }
        public string OriginalSize { get; set; }
        public string ChangedSize { get; set; }
        public string CompressedSize { get; set; }
        public string TimeZoneInfo { get; set; }

        /// <summary>
        /// Error texts that do not resolve as error info are shown as they are.
        /// </summary>
        internal static AosCopyNotifInfo FromResultEntry(ResultEntry resultEntry)
        {
            // SuccessWithWarnings counts as success, so its errors appear as a list under a
            // successful run; Aborted is set only for ResultType.Aborted. The end time is the
            // local start plus Duration seconds, so a start of 10:00:00 with 90 gives 10:01:30,
            // and both times use the thread culture's format.
            return new AosCopyNotifInfo
            {
                Success = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.SuccessWithWarnings,
                Aborted = resultEntry.Result == ResultType.Aborted,
                ErrorInfo = string.IsNullOrEmpty(resultEntry.DbErrorText) ? "" : Resolve(resultEntry.DbErrorText),
                ExtendedErrors = (resultEntry.ExtendedErrors ?? new List<string>()).Select(Resolve).ToList(),
                StartTimestamp = resultEntry.OperationTimeStamp.ToLocalTime().ToString(),
                EndTimestamp = resultEntry.OperationTimeStamp.ToLocalTime().AddSeconds(resultEntry.Duration).ToString(),
                Duration = Utilities.GetReadableTimespan(resultEntry.Duration),
                OriginalSize = Utilities.GetReadableSize(resultEntry.OriginalSize),
                ChangedSize = Utilities.GetReadableSize(resultEntry.ChangedBytes),
                CompressedSize = Utilities.GetReadableSize(resultEntry.CompressedSize),
                TimeZoneInfo = System.TimeZoneInfo.Local.DisplayName
            };
        }

        /// <summary>
        /// If the text fails to convert or resolve, whatever the exception, the raw text is kept,
        /// so one bad error string cannot stop the e-mail from being built.
        /// </summary>
        private static string Resolve(string error)
        {
            try
            {
                return error.ToErrorInfo().Resolve().Message;
            }
            catch
            {
                return error;
            }
        }
    }
}
