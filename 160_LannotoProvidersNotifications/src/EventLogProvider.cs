/*
 * Turns operation notifications (backup, offsite copy, replication, restore) and
 * immutable-location events into localized text and writes them to the Windows Application event
 * log, using the product name as the event source. Each builder picks a result label, an entry
 * type and a numeric event id, and assembles a multi-line message. When there are warnings or a
 * failure, it queries the injected error repository for the job and appends each stored error item
 * as rendered by TranslateErrorCode. All builders finish in the four-argument WriteToEventLog,
 * which registers the source if needed and writes the entry. Every public method catches its own
 * exceptions, traces them and returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Notifications;
using System.Linq;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Notifications
{
    /// <summary>
    /// Holds no per-call state; the three injected collaborators are read by every builder, so one
    /// instance can serve any number of notifications one after another.
    /// </summary>
    public class EventLogProvider : IEventLogProvider
    {
        /// <summary>
        /// Source of stored error messages; each builder opens a query, fetches the messages for
        /// one job id and closes the query before reading the results.
        /// </summary>
        private readonly IErrorRepositoryProvider errorProvider;
        /// <summary>
        /// Supplies ProductName, which becomes the event log source name for every entry this class
        /// writes.
        /// </summary>
        private IProductBrandManager brand;
        /// <summary>
        /// Receives trace output for each write attempt and for every caught exception, since the
        /// public methods report failure only as a false return.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// All three dependencies are required; a null argument throws ArgumentNullException naming
        /// the parameter, so later code can call the fields without null checks.
        /// </summary>
        public EventLogProvider(IErrorRepositoryProvider errorProvider, IProductBrandManager brand, ILogProvider logProvider)
        {
            if (errorProvider == null)
            {
                throw new ArgumentNullException("errorProvider");
            }

            if (brand == null)
            {
                throw new ArgumentNullException("brand");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            this.errorProvider = errorProvider;
            this.brand = brand;
            this.logProvider = logProvider;
        }

        /// <summary>
        /// Entry point for backup-style operation notifications: it sends offsite copies to the WAN
        /// builder and everything else to the plain backup builder, returning that builder's
        /// success flag.
        /// </summary>
        public bool WriteToEventLog(OperationNotification operationNotification)
        {
            try
            {
                // An Unknown operation type counts as handled: it returns true without writing
                // anything, so callers do not treat it as a failure.
                if (operationNotification.JobOperationType == Vmb.SharedContracts.Data.Jobs.JobOperationType.Unknown)
                {
                    return true;
                }
                // Only an exact, case-sensitive "WAN" label selects the offsite copy format;
                // "wan", null or empty labels fall through to the plain backup path.
                if (!string.IsNullOrEmpty(operationNotification.Label) && operationNotification.Label == "WAN")
                {
                    return WriteToEventLog_WanBackup(operationNotification);
                }
                return WriteToEventLog_Backup(operationNotification);
            }
            catch (Exception ex)
            {
                // Reached, for example, when the notification itself is null and reading
                // JobOperationType throws; only the exception message is traced, not the stack.
                logProvider.Trace(this.GetType().ToString(), "Cannot write to Event Log.  ERROR: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Renders one stored error item as readable text. ErrorCode carries a resource key
        /// followed by arguments, separated by "|^|". For example, "KEY|^|disk1|^|5" yields key
        /// "KEY" and arguments ["disk1","5"]. If the Exceptions resources hold a format string for
        /// KEY, the result is that format filled with the arguments plus " (KEY)". Otherwise the
        /// bare key is returned.
        /// </summary>
        private static string TranslateErrorCode(ErrorMessageItem errorItem)
        {
            // StringSplitOptions.None keeps empty segments, so "KEY|^||^|x" passes an empty string
            // as the first argument. A null ErrorCode throws here, outside the inner try, and the
            // exception reaches the caller's catch.
            var part1 = errorItem.ErrorCode.Split(new[] { "|^|" }, StringSplitOptions.None);
            // Every segment after the key becomes a format argument. With no separator, part1 has
            // one element and part2 is an empty array.
            var part2 = new object[part1.Length - 1];
            for (var j = 1; j < part1.Length; j++)
            {
                part2[j - 1] = part1[j];
            }
            // A key with no matching resource returns null, which makes each of the returns below
            // produce just the raw key.
            var outputFormat = Lannoto.Resources.Strings.Exceptions.ResourceManager.GetString(part1[0]);
            
            try
            {
                // string.Format throws FormatException when the format references more
                // placeholders than the ErrorCode supplied, which triggers the fallback below.
                return outputFormat != null ? string.Format(outputFormat, part2) + " (" + part1[0] + ")" : part1[0];
            }
            catch
            {
                try
                {
                    // Second attempt uses the item's separate ErrorParameters collection as the
                    // arguments. This covers codes that store their values there instead of inside
                    // the delimited string.
                    return outputFormat != null ? string.Format(outputFormat, errorItem.ErrorParameters.Cast<object>().ToArray()) + " (" + part1[0] + ")" : part1[0];
                }
                catch
                {
                    // Last resort when neither argument set fits the format: the raw key, so an
                    // error line is still written.
                    return part1[0];
                }
            }
        }

        /// <summary>
        /// Builds the event for an ordinary backup. Ids: 5000 clean success, 5001 success with
        /// skipped files or without a consistent VSS snapshot, 5002 failure. A success message
        /// reports the changed size, whether compressed, and the duration. A failure message lists
        /// the job's translated errors instead.
        /// </summary>
        public bool WriteToEventLog_Backup(OperationNotification Result)
        {
            try
            {
                // The id stays 0 only if no branch assigns it; both the success and the failure
                // branches below set it.
                int eventID = 0;
                string vmName = Result.moduleName;
                string backupStartedAt = "";
                string backupResult = "";
                string detailedResult = "";
                EventLogEntryType eventLogEntryType = EventLogEntryType.Information;

                // SnapshotTime is used as stored here, with no UTC conversion, before comparing
                // its date with the local DateTime.Today.
                DateTime startTime = Result.SnapshotTime;
                var startDayWord = "";
                var startTimeFormatted = startTime.ToString("HH:mm");
                // Start day wording: today's date gives the "today" string, yesterday's the
                // "yesterday" string, anything else the full date, e.g. "05 March 2021". The time
                // is then appended as 24-hour "HH:mm".
                if (startTime.Date == DateTime.Today)
                {
                    startDayWord = NotificationResources.str_Today2;
                }
                else if (startTime.Date == DateTime.Today.AddDays(-1))
                {
                    startDayWord = NotificationResources.str_Yesterday2;
                }
                else
                {
                    startDayWord = startTime.ToString("dd MMMM yyyy");
                }
                // Produces text such as "<today> <at> 14:30", reused as the last line of the
                // message.
                backupStartedAt = startDayWord + " " + NotificationResources.str_at + " " + startTimeFormatted;

                // Any SnapshotResult other than Success, including values other than an explicit
                // failure, takes the failed-backup branch.
                if (Result.SnapshotResult == BaseResult.Success)
                {
                    // Skipped files take priority over the VSS checks: a run with errors reports
                    // the skipped count even if the snapshot was also crash consistent.
                    if (Result.TotalErrors > 0)
                    {
                        // The file/files wording is chosen by count, e.g. 1 gives the singular
                        // string and 3 the plural.
                        backupResult = string.Format(NotificationResources.str_Success1, Result.TotalErrors, Result.TotalErrors == 1 ? NotificationResources.str_Skipped_File : NotificationResources.str_Skipped_Files);
                        eventLogEntryType = EventLogEntryType.Warning;
                        eventID = 5001;
                    }
                    else if (Result.VSSResult == SnapshotResult.CrashConsistent)
                    {
                        // If we were unable to get a VSS snapshot we aren't application consistent so warn
                        backupResult = NotificationResources.str_Crash_consistent_backup;
                        eventLogEntryType = EventLogEntryType.Warning;
                        eventID = 5001;
                    }
                    else if (Result.VSSResult == SnapshotResult.Failure)
                    {
                        // A failed VSS snapshot is reported with the same crash-consistent text
                        // and warning level as CrashConsistent.
                        backupResult = NotificationResources.str_Crash_consistent_backup;
                        eventLogEntryType = EventLogEntryType.Warning;
                        eventID = 5001;
                    }
                    else
                    {
                        // Only a successful result with no errors and no VSS problem gets
                        // Information level and id 5000, though HasWarnings below can still raise
                        // it to Warning.
                        backupResult = NotificationResources.str_Successful_Backup;
                        eventLogEntryType = EventLogEntryType.Information;
                        eventID = 5000;
                    }

                    // Sizes are turned into text with binary units, rounded to two decimals, and
                    // each unit applies only when strictly exceeded. 1536 bytes gives "1.5" KB.
                    // Exactly 1048576 bytes stays in the KB branch as "1024" KB, and exactly 1024
                    // bytes prints as "1024" bytes.
                    string changeInLatest = "";
                    string changeInLatestCompressed = "";
                    string detailedOperationResult = "";
                    // The double divisor forces floating-point division; dividing by the integer
                    // would truncate 1.5 GB to 1.
                    if (Result.ChangeInLatest > 1073741824) //GB
                    {
                        double change = Math.Round(Result.ChangeInLatest / 1073741824.0, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_GB;
                    }
                    else if (Result.ChangeInLatest > 1048576) //MB
                    {
                        double change = Math.Round(Result.ChangeInLatest / 1048576.0, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_MB;
                    }
                    else if (Result.ChangeInLatest > 1024) //KB
                    {
                        double change = Math.Round(Result.ChangeInLatest / 1024.0, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_KB1;
                    }
                    else
                    {
                        // Bytes need no scaling; the cast and rounding just give the same text
                        // shape as the other units.
                        double change = Math.Round((double)Result.ChangeInLatest, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_bytes2;
                    }

                    // Same unit ladder for the compressed size, so both values can be shown side
                    // by side.
                    if (Result.ChangeInLatestCompressed > 1073741824) //GB
                    {
                        double change = Math.Round(Result.ChangeInLatestCompressed / 1073741824.0, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_GB;
                    }
                    else if (Result.ChangeInLatestCompressed > 1048576) //MB
                    {
                        double change = Math.Round(Result.ChangeInLatestCompressed / 1048576.0, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_MB1;
                    }
                    else if (Result.ChangeInLatestCompressed > 1024) //KB
                    {
                        double change = Math.Round(Result.ChangeInLatestCompressed / 1024.0, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_KB1;
                    }
                    else
                    {
                        double change = Math.Round((double)Result.ChangeInLatestCompressed, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_bytes2;
                    }

                    // The "compressed to" form is used only when the two texts differ; equal texts
                    // such as "0 bytes" on both sides give a single figure.
                    if (changeInLatest != changeInLatestCompressed)
                    {
                        changeInLatest = string.Format(NotificationResources.str_compressed_to, changeInLatest, changeInLatestCompressed);
                    }

                    // A first backup takes precedence over all change checks, so its message
                    // always reports the full size as the first backup.
                    if (Result.FirstBackup)
                    {
                        detailedOperationResult = string.Format(NotificationResources.str_First_Backup_backed_up, changeInLatest);
                    }
                    else if (Result.TotalChanges == 0 && !Result.TreeViewChanged && Result.ChangeInLatest == 0 && Result.ChangeInHistory == 0)
                    {
                        // "No changes" needs all four to be zero or false: no changed files, no
                        // tree change, and no new data in either the latest or the history.
                        detailedOperationResult = NotificationResources.str_No_changes;
                    }
                    else if (Result.TreeViewChanged && Result.TotalChanges == 0) //included/excluded changed but no new backed up files (due to exclusions)
                    {
                        // A changed include/exclude selection with no changed files still reports
                        // the size, using the included-folders wording.
                        detailedOperationResult = string.Format(NotificationResources.str_Backed_up_total_of_for_included1, changeInLatest);
                    }
                    else if (Result.TreeViewChanged && Result.TotalChanges != 0) //included/excluded changed and new backed up files
                    {
                        detailedOperationResult = string.Format(NotificationResources.str_Backed_up_total_of_for_included1, changeInLatest);
                    }
                    else
                    {
                        // The default case covers runs with changes where the folder selection
                        // stayed the same, or where only the history size changed.
                        detailedOperationResult = string.Format(NotificationResources.str_Backed_up_total_of_for, changeInLatest);
                    }

                    // Appends the warning count in parentheses, e.g. " (2 warnings)"; the singular
                    // form is used only when the count is exactly 1.
                    if (Result.TotalErrors > 0)
                    {
                        detailedOperationResult += " (" + Result.TotalErrors.ToString() + (Result.TotalErrors == 1 ? " " + NotificationResources.str_warning : " " + NotificationResources.str_warnings) + ")";
                    }

                    // Removes the localized "total of bytes for" phrase plus its trailing space
                    // from whatever sentence was built above. This shortens the wording without
                    // changing the values.
                    detailedOperationResult = detailedOperationResult.Replace(NotificationResources.str_DashboardHistoryControl_total_of_bytes_for + " ", "");

                    // Duration uses only its two largest units. 1 day 3 h gives
                    // days/hours/minutes, 1 h 5 min 30 s gives hours and minutes with the seconds
                    // dropped, 4 min 50 s gives "4 minutes", and 45 s gives "45 seconds".
                    var timespan = Result.SnapshotDuration;
                    var duration = "";
                    if (timespan.Days > 0)
                    {
                        duration = string.Format(NotificationResources.String2528, timespan.Days, timespan.Hours, timespan.Minutes);
                    }
                    else if (timespan.Hours > 0)
                    {
                        duration = string.Format(NotificationResources.str_DashboardHistoryControl_h_Hour_m_Minute, timespan.Hours, timespan.Minutes);
                    }
                    else if (timespan.Minutes > 0)
                    {
                        // The singular form applies only to exactly 1; 0 seconds prints with the
                        // plural form.
                        duration = string.Format("{0} {1}", timespan.Minutes, timespan.Minutes == 1 ? NotificationResources.str_minute : NotificationResources.str_minutes);
                    }
                    else
                    {
                        duration = string.Format("{0} {1}", timespan.Seconds, timespan.Seconds == 1 ? NotificationResources.str_second : NotificationResources.str_seconds);
                    }
                    // The leading space is added to the format itself, so the duration sentence
                    // follows the size sentence with a single space.
                    detailedOperationResult += string.Format(" "+ NotificationResources.str_Duration, duration);

                    detailedResult = detailedOperationResult;

                    // A successful run with stored warnings is raised to Warning level but keeps
                    // its success id, and the job's warnings are appended one per line below the
                    // summary.
                    if (Result.HasWarnings)
                    {
                        eventLogEntryType = EventLogEntryType.Warning;
                        // The query is opened with no filters and then narrowed to this job's id.
                        // It is ended before the returned messages are enumerated.
                        var queryId = errorProvider.BeginErrorMessageQuery(null, null, null);
                        var messages = errorProvider.GetFullErrorMessagesForJobs(queryId, new List<string>() { Result.JobId });
                        errorProvider.EndErrorMessageQuery(queryId);
                        // Newest errors come first. Each item is prefixed with "\n", so the
                        // warnings start on a new line under the summary.
                        foreach (var message in messages.OrderByDescending(x => x.ErrorTime))
                        {
                            foreach (var item in message.Items)
                            {
                                detailedResult = detailedResult + "\n" + TranslateErrorCode(item);
                            }
                        }
                    }
                }
                else
                {
                    // Failures start at Warning level with id 5002; a critical message below can
                    // raise them to Error, but never lowers them.
                    backupResult = NotificationResources.str_Failed_Backup;
                    eventLogEntryType = EventLogEntryType.Warning;
                    eventID = 5002;

                    // The failure text is made only of the job's stored errors. If the repository
                    // returns none, the result line ends with " - " and nothing after it.
                    var queryId = errorProvider.BeginErrorMessageQuery(null, null, null);
                    var messages = errorProvider.GetFullErrorMessagesForJobs(queryId, new List<string>() { Result.JobId });
                    errorProvider.EndErrorMessageQuery(queryId);

                    detailedResult = "";
                    // Tracks whether an item has been written yet, so newlines go only between
                    // items and the text has no leading break.
                    var first = true;
                    foreach (var message in messages.OrderByDescending(x => x.ErrorTime))
                    {
                        // One critical message that is not hidden from popups is enough to log the
                        // whole entry as Error. Hidden or lower-severity messages are still listed
                        // but leave the level at Warning.
                        if (message.Severity == ErrorMessageSeverity.Critical && !message.HidePopup)
                        {
                            eventLogEntryType = EventLogEntryType.Error;
                        }
                        foreach (var item in message.Items)
                        {
                            if (!first)
                            {
                                detailedResult += "\n";
                            }
                            detailedResult += TranslateErrorCode(item);
                            first = false;
                        }
                    }
                }

                string eventMessage = "";
                
                // The message has three lines joined by Environment.NewLine: machine name, result
                // with details, and start time. Error items inside the details use bare "\n".
                eventMessage = eventMessage + NotificationResources.str_RestoreConsoleItem_Guest_VM_Name +" "+ vmName + System.Environment.NewLine;
                eventMessage = eventMessage + NotificationResources.str_Backup_Result+" " + backupResult + " - " + detailedResult + System.Environment.NewLine;
                eventMessage = eventMessage + NotificationResources.str_Backup_operation_started_at+" " + backupStartedAt;
                
                // The product name is the event source, so entries appear under that source in the
                // Application log.
                return WriteToEventLog(brand.ProductName, eventMessage, eventLogEntryType, eventID);
            }
            catch (Exception ex)
            {
                // Any exception while building, including one from the error repository or from
                // TranslateErrorCode, is traced with its details, and the method reports false.
                this.logProvider.Trace(this.GetType().ToString(), "Cannot write to Event Log.  ERROR: ", ex);
                return false;
            }
        }
        /// <summary>
        /// Offsite copy variant of the backup builder. Ids: 5005 success, 5006 success with skipped
        /// files, 5007 failure. It uses copy wording and has no first-backup or VSS branches. It is
        /// reached from the dispatcher when the label is exactly "WAN".
        /// </summary>
        public bool WriteToEventLog_WanBackup(OperationNotification Result)
        {
            try
            {
                // Locals mirror the backup builder so the assembled message has the same
                // three-line layout.
                int eventID = 0;
                string vmName = Result.moduleName;
                string backupStartedAt = "";
                string backupResult = "";
                string detailedResult = "";
                EventLogEntryType eventLogEntryType = EventLogEntryType.Information;

                // As in the backup builder, SnapshotTime is compared with the local date without
                // any UTC conversion.
                DateTime startTime = Result.SnapshotTime;
                string startDayWord = "";
                string startTimeFormatted = startTime.ToString("HH:mm");
                if (startTime.Date == DateTime.Today)
                {
                    startDayWord = NotificationResources.str_Today2;
                }
                else if (startTime.Date == DateTime.Today.AddDays(-1))
                {
                    startDayWord = NotificationResources.str_Yesterday2;
                }
                else
                {
                    startDayWord = startTime.ToString("dd MMMM yyyy");
                }
                backupStartedAt = startDayWord + " " + NotificationResources.str_at + " " + startTimeFormatted;

                // Anything other than Success is treated as a failed offsite copy.
                if (Result.SnapshotResult == BaseResult.Success)
                {
                    if (Result.TotalErrors > 0)
                    {
                        // This summary is a literal format string rather than a resource, filled
                        // with the skipped count and the file/files wording.
                        backupResult = string.Format("Offsite Copy Success ({0} {1})", Result.TotalErrors, Result.TotalErrors == 1 ? NotificationResources.str_Skipped_File : NotificationResources.str_Skipped_Files);
                        eventLogEntryType = EventLogEntryType.Warning;
                        eventID = 5006;
                    }
                    else
                    {
                        // With no errors the copy is reported at Information level, unless
                        // HasWarnings below raises it.
                        backupResult = NotificationResources.str_Successful_Offsite_Copy;
                        eventLogEntryType = EventLogEntryType.Information;
                        eventID = 5005;
                    }

                    string changeInLatest = "";
                    string changeInLatestCompressed = "";
                    string detailedOperationResult = "";

                    // Same binary-unit ladder as the backup builder: a unit applies only above its
                    // threshold, with two decimals, e.g. 3221225472 bytes gives "3" GB.
                    if (Result.ChangeInLatest > 1073741824) //GB
                    {
                        double change = Math.Round(Result.ChangeInLatest / 1073741824.0, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_GB;
                    }
                    else if (Result.ChangeInLatest > 1048576) //MB
                    {
                        double change = Math.Round(Result.ChangeInLatest / 1048576.0, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_MB;
                    }
                    else if (Result.ChangeInLatest > 1024) //KB
                    {
                        double change = Math.Round(Result.ChangeInLatest / 1024.0, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_KB1;
                    }
                    else
                    {
                        double change = Math.Round((double)Result.ChangeInLatest, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_bytes2;
                    }

                    if (Result.ChangeInLatestCompressed > 1073741824) //GB
                    {
                        double change = Math.Round(Result.ChangeInLatestCompressed / 1073741824.0, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_GB;
                    }
                    else if (Result.ChangeInLatestCompressed > 1048576) //MB
                    {
                        double change = Math.Round(Result.ChangeInLatestCompressed / 1048576.0, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_MB1;
                    }
                    else if (Result.ChangeInLatestCompressed > 1024) //KB
                    {
                        double change = Math.Round(Result.ChangeInLatestCompressed / 1024.0, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_KB1;
                    }
                    else
                    {
                        double change = Math.Round((double)Result.ChangeInLatestCompressed, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_bytes2;
                    }

                    // Both sizes appear only when their texts differ.
                    if (changeInLatest != changeInLatestCompressed)
                    {
                        changeInLatest = string.Format(NotificationResources.str_compressed_to, changeInLatest, changeInLatestCompressed);
                    }

                    // Without a first-backup check, the change tests start with "no changes".
                    // Tree-view and default cases use the "copied" resources instead of the
                    // "backed up" ones.
                    if (Result.TotalChanges == 0 && !Result.TreeViewChanged && Result.ChangeInLatest == 0 && Result.ChangeInHistory == 0)
                    {
                        detailedOperationResult = NotificationResources.str_No_changes;
                    }
                    else if (Result.TreeViewChanged && Result.TotalChanges == 0) //included/excluded changed but no new backed up files (due to exclusions)
                    {
                        // A changed folder selection uses the included/excluded wording whether or
                        // not files changed.
                        detailedOperationResult = string.Format(NotificationResources.str_Copied_for_included_excluded_folders, changeInLatest);
                    }
                    else if (Result.TreeViewChanged && Result.TotalChanges != 0) //included/excluded changed and new backed up files
                    {
                        detailedOperationResult = string.Format(NotificationResources.str_Copied_for_included_excluded_folders, changeInLatest);
                    }
                    else
                    {
                        // The default wording applies when the folder selection stayed the same
                        // and something was copied.
                        detailedOperationResult = string.Format(NotificationResources.str_Copied_for, changeInLatest);
                    }

                    if (Result.TotalErrors > 0)
                    {
                        detailedOperationResult += " (" + Result.TotalErrors.ToString() + (Result.TotalErrors == 1 ? " " + NotificationResources.str_warning : " " + NotificationResources.str_warnings) + ")";
                    }

                    // The same phrase removal as in the backup builder, applied to the copy
                    // sentence.
                    detailedOperationResult = detailedOperationResult.Replace(NotificationResources.str_DashboardHistoryControl_total_of_bytes_for + " ", "");

                    // Duration uses the same two-largest-unit rules as the backup builder.
                    var timespan = Result.SnapshotDuration;
                    var duration = "";
                    if (timespan.Days > 0)
                    {
                        duration = string.Format(NotificationResources.String2528, timespan.Days, timespan.Hours, timespan.Minutes);
                    }
                    else if (timespan.Hours > 0)
                    {
                        duration = string.Format(NotificationResources.str_DashboardHistoryControl_h_Hour_m_Minute, timespan.Hours, timespan.Minutes);
                    }
                    else if (timespan.Minutes > 0)
                    {
                        duration = string.Format("{0} {1}", timespan.Minutes, timespan.Minutes == 1 ? NotificationResources.str_minute : NotificationResources.str_minutes);
                    }
                    else
                    {
                        duration = string.Format("{0} {1}", timespan.Seconds, timespan.Seconds == 1 ? NotificationResources.str_second : NotificationResources.str_seconds);
                    }
                    detailedOperationResult += string.Format(" " + NotificationResources.str_Duration, duration);

                    detailedResult = detailedOperationResult;

                    // Success with stored warnings: Warning level, and the job's errors appended
                    // newest first, each on its own line.
                    if (Result.HasWarnings)
                    {
                        eventLogEntryType = EventLogEntryType.Warning;
                        var queryId = errorProvider.BeginErrorMessageQuery(null, null, null);
                        var messages = errorProvider.GetFullErrorMessagesForJobs(queryId, new List<string>() { Result.JobId });
                        errorProvider.EndErrorMessageQuery(queryId);
                        foreach (var message in messages.OrderByDescending(x => x.ErrorTime))
                        {
                            foreach (var item in message.Items)
                            {
                                detailedResult = detailedResult + "\n" + TranslateErrorCode(item);
                            }
                        }
                    }
                }
                else
                {
                    // Failure starts at Warning with id 5007 and is raised to Error by any
                    // critical message not hidden from popups.
                    backupResult = NotificationResources.str_Failed_Offsite_Copy;
                    eventLogEntryType = EventLogEntryType.Warning;
                    eventID = 5007;

                    // The query is scoped to this notification's JobId and closed before its
                    // results are read.
                    var queryId = errorProvider.BeginErrorMessageQuery(null, null, null);
                    var messages = errorProvider.GetFullErrorMessagesForJobs(queryId, new List<string>() { Result.JobId });
                    errorProvider.EndErrorMessageQuery(queryId);

                    detailedResult = "";
                    var first = true;
                    foreach (var message in messages.OrderByDescending(x => x.ErrorTime))
                    {
                        if (message.Severity == ErrorMessageSeverity.Critical && !message.HidePopup)
                        {
                            eventLogEntryType = EventLogEntryType.Error;
                        }
                        foreach (var item in message.Items)
                        {
                            if (!first)
                            {
                                detailedResult += "\n";
                            }
                            detailedResult += TranslateErrorCode(item);
                            first = false;
                        }
                    }
                }

                var eventMessage = "";

                // Same three-line layout, with the offsite copy result and started-at labels.
                eventMessage = eventMessage + NotificationResources.str_RestoreConsoleItem_Guest_VM_Name +" "+ vmName + System.Environment.NewLine;
                eventMessage = eventMessage + NotificationResources.str_Offsite_Copy_Result+" " + backupResult + " - " + detailedResult + System.Environment.NewLine;
                eventMessage = eventMessage + NotificationResources.str_Offsite_Copy_Operation_Started_at+" " + backupStartedAt;

                // Hands the finished text to the shared writer under the product name; its return
                // value becomes this method's result.
                return WriteToEventLog(brand.ProductName, eventMessage, eventLogEntryType, eventID);
            }
            catch (Exception ex)
            {
                // Exceptions from building or querying are traced with the exception object and
                // turned into false.
                this.logProvider.Trace(this.GetType().ToString(), "Cannot write to Event Log.  ERROR: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the event for a restore, verification or instant boot recovery: id 5003 on
        /// success, 5004 on failure. VerifiedOnly is checked before InstantBoot, so a notification
        /// with both set uses the verification wording.
        /// </summary>
        public bool WriteToEventLog(RestoreNotification Result)
        {
            try
            {
                int eventID = 0;
                // Restores use the module's friendly name for the first line rather than
                // moduleName.
                string vmName = Result.ModuleFriendlyName;
                string backupStartedAt = "";
                string backupResult = "";
                string detailedResult = "";
                EventLogEntryType eventLogEntryType = EventLogEntryType.Information;

                // SnapshotTime feeds the "started at" line through the same
                // today/yesterday/full-date rules as the other builders.
                DateTime startTime = Result.SnapshotTime;
                var startDayWord = "";
                var startTimeFormatted = startTime.ToString("HH:mm");
                if (startTime.Date == DateTime.Today)
                {
                    startDayWord = NotificationResources.str_Today2;
                }
                else if (startTime.Date == DateTime.Today.AddDays(-1))
                {
                    startDayWord = NotificationResources.str_Yesterday2;
                }
                else
                {
                    startDayWord = startTime.ToString("dd MMMM yyyy");
                }
                backupStartedAt = startDayWord + " " + NotificationResources.str_at + " " + startTimeFormatted;

                // Formatted as day, abbreviated month, year and 24-hour time for the "backup of"
                // sentences. It is unused when RestoreTime is DateTime.MinValue.
                var backupTimeFormatted = Result.RestoreTime.ToString("dd-MMM-yyyy HH:mm");
                // The duration is computed up front, but only the success sentences include it.
                var timespan = Result.RestoreDuration;
                var duration = "";
                if (timespan.Days > 0)
                {
                    duration = string.Format(NotificationResources.String2528, timespan.Days, timespan.Hours, timespan.Minutes);
                }
                else if (timespan.Hours > 0)
                {
                    // The hours case here formats with String1944 and hours/minutes, unlike the
                    // backup builders; the other cases match them.
                    duration = string.Format(NotificationResources.String1944, timespan.Hours, timespan.Minutes);
                }
                else if (timespan.Minutes > 0)
                {
                    duration = string.Format("{0} {1}", timespan.Minutes, timespan.Minutes == 1 ? NotificationResources.str_minute : NotificationResources.str_minutes);
                }
                else
                {
                    duration = string.Format("{0} {1}", timespan.Seconds, timespan.Seconds == 1 ? NotificationResources.str_second : NotificationResources.str_seconds);
                }

                // Any RestoreResult other than Success takes the failure branch.
                if (Result.RestoreResult == RestoreResult.Success)
                {
                    eventLogEntryType = EventLogEntryType.Information;
                    if (Result.VerifiedOnly)
                    {
                        backupResult = NotificationResources.str_Verification_Successful1;
                    }
                    else if (Result.InstantBoot)
                    {
                        backupResult = NotificationResources.str_Instant_Boot_Recovery_Successful;
                    }
                    else
                    {
                        backupResult = NotificationResources.str_Restore_Successful1;
                    }
                    // Verification, instant boot and full restore successes all share event id
                    // 5003; only the text tells them apart.
                    eventID = 5003;
                    var operationResult = "";
                    // DateTime.MinValue marks a restore of the latest backup. The sentence then
                    // names no backup time and is filled only with the duration.
                    if (Result.RestoreTime == DateTime.MinValue)
                    {
                        if (Result.VerifiedOnly)
                        {
                            operationResult = string.Format(NotificationResources.str_Successfully_verified_the_latest_backup, duration);
                        }
                        else if (Result.InstantBoot)
                        {
                            operationResult = string.Format(NotificationResources.str_Successfully_recovered_the_latest_backup, duration);
                        }
                        else
                        {
                            operationResult = string.Format(NotificationResources.str_Successfully_restored_the_latest_backup, duration);
                        }
                    }
                    else
                    {
                        // With a real RestoreTime, the sentence is filled with the formatted
                        // backup time first and the duration second.
                        if (Result.VerifiedOnly)
                        {
                            operationResult = string.Format(NotificationResources.str_Successfully_verified_the_backup_of1, backupTimeFormatted, duration);
                        }
                        else if (Result.InstantBoot)
                        {
                            operationResult = string.Format(NotificationResources.str_Successfully_recovered_the_backup_of, backupTimeFormatted, duration);
                        }
                        else
                        {
                            operationResult = string.Format(NotificationResources.str_Successfully_restored_the_backup_of, backupTimeFormatted, duration);
                        }
                    }
                    detailedResult = operationResult;
                    // Warnings raise a success to Warning level and append each stored error item
                    // on its own line, newest first.
                    if (Result.HasWarnings)
                    {
                        eventLogEntryType = EventLogEntryType.Warning;
                        var queryId = errorProvider.BeginErrorMessageQuery(null, null, null);
                        var messages = errorProvider.GetFullErrorMessagesForJobs(queryId, new List<string>() { Result.JobId });
                        errorProvider.EndErrorMessageQuery(queryId);
                        foreach (var message in messages.OrderByDescending(x => x.ErrorTime))
                        {
                            foreach (var item in message.Items)
                            {
                                detailedResult = detailedResult + "\n" + TranslateErrorCode(item);
                            }
                        }
                    }
                }
                else
                {
                    // Failures start at Warning; a critical, non-hidden message below raises the
                    // level to Error.
                    eventLogEntryType = EventLogEntryType.Warning;
                    if (Result.VerifiedOnly)
                    {
                        backupResult = NotificationResources.str_Verification_Failed;
                    }
                    else if (Result.InstantBoot)
                    {
                        backupResult = NotificationResources.str_Instant_Boot_Recovery_Failed;
                    }
                    else
                    {
                        backupResult = NotificationResources.str_Restore_Failed;
                    }
                    // One failure id covers failed verification, failed instant boot and failed
                    // restore.
                    eventID = 5004;

                    var queryId = errorProvider.BeginErrorMessageQuery(null, null, null);
                    var messages = errorProvider.GetFullErrorMessagesForJobs(queryId, new List<string>() { Result.JobId });
                    errorProvider.EndErrorMessageQuery(queryId);

                    // Failure details are only the translated errors, with newlines between items
                    // and none before the first.
                    detailedResult = "";
                    var first = true;
                    foreach (var message in messages.OrderByDescending(x => x.ErrorTime))
                    {
                        if (message.Severity == ErrorMessageSeverity.Critical && !message.HidePopup)
                        {
                            eventLogEntryType = EventLogEntryType.Error;
                        }
                        foreach (var item in message.Items)
                        {
                            if (!first)
                            {
                                detailedResult += "\n";
                            }
                            detailedResult += TranslateErrorCode(item);
                            first = false;
                        }
                    }
                }

                string eventMessage = "";
                // Three lines as in the other builders, with the restore result and restore
                // started-at labels.
                eventMessage = eventMessage + NotificationResources.str_RestoreConsoleItem_Guest_VM_Name +" "+ vmName + System.Environment.NewLine;
                eventMessage = eventMessage + NotificationResources.str_Restore_Result+" " + backupResult + " - " + detailedResult + System.Environment.NewLine;
                eventMessage = eventMessage + NotificationResources.str_Restore_operation_started_at+" " + backupStartedAt;
                
                // The shared writer registers the product-name source if needed and returns
                // whether the entry was written.
                return WriteToEventLog(brand.ProductName, eventMessage, eventLogEntryType, eventID);
            }
            catch (Exception ex)
            {
                // Only the exception message is traced here, without the exception object.
                this.logProvider.Trace(this.GetType().ToString(), "Cannot write to Event Log.  ERROR: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Shared final step for every builder. It traces the full entry, registers Source under
        /// the Application log if it is not known yet, writes the entry with the given type and id,
        /// and returns true. Any exception from the lookup, registration or write is traced and
        /// returned as false.
        /// </summary>
        public bool WriteToEventLog(string Source, string Message, EventLogEntryType Type, int EventID)
        {
            try
            {
                // The whole message is traced before writing, so it is in the trace even if the
                // event log call fails.
                logProvider.Trace(this.GetType().ToString(), $"Writing to event log: Source={Source}, eventID={EventID}, Type={Type}, Message={Message}");

                // CreateEventSource registers the source for the Application log only when it is
                // missing. A source already tied to another log is used as it is.
                if (!EventLog.SourceExists(Source)) EventLog.CreateEventSource(Source, "Application");
                // The id is passed as given; the builders use values from 5000 to 5010 to tell
                // their outcomes apart.
                EventLog.WriteEntry(Source, Message, Type, EventID);

                logProvider.Trace(this.GetType().ToString(), "successfully written");
                // True means the write call returned without throwing.
                return true;
            }
            catch (Exception ex)
            {
                // The message text and the exception object are both passed to the trace.
                this.logProvider.Trace(this.GetType().ToString(), "Cannot write to Event Log.  ERROR: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Replication variant of the backup builder: id 5008 on success, 5009 on failure. Success
        /// wording does not depend on skipped-file counts or VSS state, but the size, first-backup
        /// and duration rules match the backup builder.
        /// </summary>
        public bool WriteToEventLog_Replication(OperationNotification opertationNotification)
        {
            try
            {
                int eventID = 0;
                string vmName = opertationNotification.moduleName;
                string backupStartedAt = "";
                string backupResult = "";
                string detailedResult = "";
                EventLogEntryType eventLogEntryType = EventLogEntryType.Information;

                // Unlike the other builders, a UTC SnapshotTime is converted to local time first,
                // so the today/yesterday test and the "HH:mm" text match the machine's clock.
                // Local or unspecified times are used as they are.
                DateTime startTime = opertationNotification.SnapshotTime.Kind == DateTimeKind.Utc ? opertationNotification.SnapshotTime.ToLocalTime() : opertationNotification.SnapshotTime;
                var startDayWord = "";
                var startTimeFormatted = startTime.ToString("HH:mm");
                if (startTime.Date == DateTime.Today)
                {
                    startDayWord = NotificationResources.str_Today2;
                }
                else if (startTime.Date == DateTime.Today.AddDays(-1))
                {
                    startDayWord = NotificationResources.str_Yesterday2;
                }
                else
                {
                    startDayWord = startTime.ToString("dd MMMM yyyy");
                }
                backupStartedAt = startDayWord + " " + NotificationResources.str_at + " " + startTimeFormatted;

                // Any SnapshotResult other than Success is reported as a failed replication.
                if (opertationNotification.SnapshotResult == BaseResult.Success)
                {
                    backupResult = NotificationResources.str_Successful_Replication;
                    eventLogEntryType = EventLogEntryType.Information;
                    // Success always starts at Information level; only HasWarnings below changes
                    // that.
                    eventID = 5008;
                    
                    string changeInLatest = "";
                    string changeInLatestCompressed = "";
                    string detailedOperationResult = "";
                    // Same binary-unit ladder: each unit applies only above its threshold, rounded
                    // to two decimals.
                    if (opertationNotification.ChangeInLatest > 1073741824) //GB
                    {
                        double change = Math.Round(opertationNotification.ChangeInLatest / 1073741824.0, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_GB;
                    }
                    else if (opertationNotification.ChangeInLatest > 1048576) //MB
                    {
                        double change = Math.Round(opertationNotification.ChangeInLatest / 1048576.0, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_MB;
                    }
                    else if (opertationNotification.ChangeInLatest > 1024) //KB
                    {
                        double change = Math.Round(opertationNotification.ChangeInLatest / 1024.0, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_KB1;
                    }
                    else
                    {
                        double change = Math.Round((double)opertationNotification.ChangeInLatest, 2);
                        changeInLatest = change.ToString() + " " + NotificationResources.str_bytes2;
                    }

                    if (opertationNotification.ChangeInLatestCompressed > 1073741824) //GB
                    {
                        double change = Math.Round(opertationNotification.ChangeInLatestCompressed / 1073741824.0, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_GB;
                    }
                    else if (opertationNotification.ChangeInLatestCompressed > 1048576) //MB
                    {
                        double change = Math.Round(opertationNotification.ChangeInLatestCompressed / 1048576.0, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_MB1;
                    }
                    else if (opertationNotification.ChangeInLatestCompressed > 1024) //KB
                    {
                        double change = Math.Round(opertationNotification.ChangeInLatestCompressed / 1024.0, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_KB1;
                    }
                    else
                    {
                        double change = Math.Round((double)opertationNotification.ChangeInLatestCompressed, 2);
                        changeInLatestCompressed = change.ToString() + " " + NotificationResources.str_bytes2;
                    }

                    // The compressed figure is added only when its text differs from the
                    // uncompressed one.
                    if (changeInLatest != changeInLatestCompressed)
                    {
                        changeInLatest = string.Format(NotificationResources.str_compressed_to, changeInLatest, changeInLatestCompressed);
                    }

                    // A first replication uses the first-backup sentence regardless of the other
                    // change flags.
                    if (opertationNotification.FirstBackup)
                    {
                        detailedOperationResult = string.Format(NotificationResources.str_First_Backup_backed_up, changeInLatest);
                    }
                    else if (opertationNotification.TotalChanges == 0 && !opertationNotification.TreeViewChanged && opertationNotification.ChangeInLatest == 0L && opertationNotification.ChangeInHistory == 0L)
                    {
                        detailedOperationResult = NotificationResources.str_No_changes;
                    }
                    else if (opertationNotification.TreeViewChanged && opertationNotification.TotalChanges == 0) //included/excluded changed but no new backed up files (due to exclusions)
                    {
                        detailedOperationResult = string.Format(NotificationResources.str_Backed_up_total_of_for_included1, changeInLatest);
                    }
                    else if (opertationNotification.TreeViewChanged && opertationNotification.TotalChanges != 0) //included/excluded changed and new backed up files
                    {
                        detailedOperationResult = string.Format(NotificationResources.str_Backed_up_total_of_for_included1, changeInLatest);
                    }
                    else
                    {
                        detailedOperationResult = string.Format(NotificationResources.str_Backed_up_total_of_for, changeInLatest);
                    }

                    if (opertationNotification.TotalErrors > 0)
                    {
                        detailedOperationResult += " (" + opertationNotification.TotalErrors.ToString() + (opertationNotification.TotalErrors == 1 ? " " + NotificationResources.str_warning : " " + NotificationResources.str_warnings) + ")";
                    }

                    // Strips the "total of bytes for" phrase and its trailing space, as in the
                    // backup builder.
                    detailedOperationResult = detailedOperationResult.Replace(NotificationResources.str_DashboardHistoryControl_total_of_bytes_for + " ", "");

                    var timespan = opertationNotification.SnapshotDuration;
                    var duration = "";
                    if (timespan.Days > 0)
                    {
                        duration = string.Format(NotificationResources.String2528, timespan.Days, timespan.Hours, timespan.Minutes);
                    }
                    else if (timespan.Hours > 0)
                    {
                        duration = string.Format(NotificationResources.str_DashboardHistoryControl_h_Hour_m_Minute, timespan.Hours, timespan.Minutes);
                    }
                    else if (timespan.Minutes > 0)
                    {
                        duration = string.Format("{0} {1}", timespan.Minutes, timespan.Minutes == 1 ? NotificationResources.str_minute : NotificationResources.str_minutes);
                    }
                    else
                    {
                        duration = string.Format("{0} {1}", timespan.Seconds, timespan.Seconds == 1 ? NotificationResources.str_second : NotificationResources.str_seconds);
                    }
                    detailedOperationResult += string.Format(" "+ NotificationResources.str_Duration, duration);

                    detailedResult = detailedOperationResult;
                    
                    // Warnings raise the level to Warning, keep id 5008, and append the job's
                    // errors newest first, each after a newline.
                    if (opertationNotification.HasWarnings)
                    {
                        eventLogEntryType = EventLogEntryType.Warning;
                        var queryId = errorProvider.BeginErrorMessageQuery(null, null, null);
                        var messages = errorProvider.GetFullErrorMessagesForJobs(queryId, new List<string>() { opertationNotification.JobId });
                        errorProvider.EndErrorMessageQuery(queryId);
                        foreach (var message in messages.OrderByDescending(x => x.ErrorTime))
                        {
                            foreach (var item in message.Items)
                            {
                                detailedResult = detailedResult + "\n" + TranslateErrorCode(item);
                            }
                        }
                    }
                }
                else
                {
                    // Failures start at Warning with id 5009 and can be raised to Error by a
                    // critical message not hidden from popups.
                    backupResult = NotificationResources.str_Failed_Replication;
                    eventLogEntryType = EventLogEntryType.Warning;
                    eventID = 5009;

                    var queryId = errorProvider.BeginErrorMessageQuery(null, null, null);
                    var messages = errorProvider.GetFullErrorMessagesForJobs(queryId, new List<string>() { opertationNotification.JobId });
                    errorProvider.EndErrorMessageQuery(queryId);
                    
                    detailedResult = "";
                    var first = true;
                    // Messages are walked newest first; each item is translated and separated from
                    // the previous one by a single newline.
                    foreach (var message in messages.OrderByDescending(x => x.ErrorTime))
                    {
                        if (message.Severity == ErrorMessageSeverity.Critical && !message.HidePopup)
                        {
                            eventLogEntryType = EventLogEntryType.Error;
                        }
                        foreach (var item in message.Items)
                        {
                            if (!first )
                            {
                                detailedResult += "\n";
                            }
                            detailedResult += TranslateErrorCode(item);
                            first = false;
                        }
                    }
                }

                string eventMessage = "";

                eventMessage = eventMessage + NotificationResources.str_RestoreConsoleItem_Guest_VM_Name +" "+ vmName + System.Environment.NewLine;
                // The result line uses the generic result label, while the third line reuses the
                // backup started-at label.
                eventMessage = eventMessage + NotificationResources.str_Result+" " + backupResult + " - " + detailedResult + System.Environment.NewLine;
                eventMessage = eventMessage + NotificationResources.str_Backup_operation_started_at+" " + backupStartedAt;

                // The result of the shared writer is passed straight back to the caller.
                return WriteToEventLog(brand.ProductName, eventMessage, eventLogEntryType, eventID);
            }
            catch (Exception ex)
            {
                // Any build or query exception is traced with the exception object and reported as
                // false.
                this.logProvider.Trace(this.GetType().ToString(), "Cannot write to Event Log.  ERROR: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Logs that an immutable backup location was created: id 5010, Information level. The
        /// message names the location by its container or bucket name.
        /// </summary>
        public bool WriteToEventLog_ImmutableBackupLocationCreated(Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            try
            {
                // Id and level are fixed; this event has no warning or failure variant.
                int eventID = 5010;
                EventLogEntryType eventLogEntryType = EventLogEntryType.Information;

                string locationName = "";
                // Only Cloud and S3 locations are handled. The cast assumes the object's runtime
                // type matches its LocationType; if it does not, an InvalidCastException is caught
                // below.
                switch (backupLocation.LocationType)
                {
                    case Vmb.SharedContracts.Data.Config.LocationType.Cloud:
                        // Cloud locations are identified by their container name.
                        locationName = ((Vmb.SharedContracts.Data.Config.CloudBackupLocation)backupLocation).ContainerName;
                        break;
                    case Vmb.SharedContracts.Data.Config.LocationType.S3:
                        // S3 locations are identified by their bucket name.
                        locationName = ((Vmb.SharedContracts.Data.Config.S3BackupLocation)backupLocation).BucketName;
                        break;

                    // Any other location type throws NotSupportedException, which the catch below
                    // turns into a trace and a false return, so nothing is written.
                    default: throw new NotSupportedException($"Location Type Not Supported: {backupLocation.LocationType}");
                }


                string eventMessage = "";
                // A single formatted line with the location name, followed by a trailing newline.
                eventMessage = eventMessage + string.Format(NotificationResources.str_Immutable_Backup_Location_Created, locationName) + System.Environment.NewLine;
                
                // The message is traced here and traced again by the shared writer before the
                // write.
                logProvider.Trace(this.GetType().ToString(), eventMessage);
                // The product name is the source, as for the operation events.
                return WriteToEventLog(brand.ProductName, eventMessage, eventLogEntryType, eventID);
            }
            catch (Exception ex)
            {
                // Covers the unsupported-type exception, a bad cast and any write failure; each is
                // traced and reported as false.
                this.logProvider.Trace(this.GetType().ToString(), "Cannot write to Event Log.  ERROR: ", ex);
                return false;
            }
        }
    }
}
