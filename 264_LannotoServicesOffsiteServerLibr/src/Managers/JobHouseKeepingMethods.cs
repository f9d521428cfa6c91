/*
 * Records a job's end state in the job history and error stores. One method handles a job that
 * failed before it ran: it saves its error messages with job details filled in, builds a failure
 * result if none exists and upserts the archived job as skipped. Another updates a finished job's
 * archived record and verification status, and for backup and offsite copy jobs marks older
 * archived jobs as deleted from retention results. The third saves error messages for a job still
 * running. The methods hold no state, take their providers as arguments and mostly trace provider
 * failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Controllers.Retention;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;

namespace Lannoto.Services.OffsiteServer.Library.Managers
{
    /// <summary>
    /// The methods in this class are intended for internal use only, i.e. when JobManager or operatorcontrollers 
    /// need jobs to be marked as failed or completed inside the job history database, or error messages to be saved.
    /// </summary>
    internal static class JobHouseKeepingMethods
    {
        /// <summary>
        /// Every step sits inside the outer try, so even a null job or provider surfaces only as a
        /// trace at the final catch.
        /// </summary>
        public static void MarkJobAsFailedBeforeProcessingIt(Job job, IEnumerable<ErrorMessage> errorMessages, IErrorRepositoryProvider errorRepositoryProvider, IArchivedJobProvider archivedJobProvider, ILogProvider logProvider)
        {
            try
            {
                // A null log provider is replaced with a BlankLogProvider so the Trace calls below
                // need no null checks.
                logProvider ??= new BlankLogProvider();

                // RefreshCbt jobs leave no trace at all: no error messages, no operation result
                // and no archived job entry.
                if (job.JobType.OperationType == JobOperationType.RefreshCbt)
                {
                    return;
                }

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Empty);

                if (errorMessages != null)
                {
                    // The fill-ins below apply to what Clone returns; a null entry stays null
                    // through the Select and is skipped by the check that follows.
                    foreach (ErrorMessage errorMessage in errorMessages.Select(errorMessage => errorMessage?.Clone()))
                    {
                        if (errorMessage != null)
                        {
                            errorMessage.JobId = job.ID;
                            if (string.IsNullOrEmpty(errorMessage.HostGuid))
                            {
                                errorMessage.HostGuid = job.HostId;
                            }
                            // HostName falls back first to HostLabel, then to the job's HostName
                            // when the label is empty too; with HostLabel "" and HostName "h1" the
                            // message gets "h1".
                            if (string.IsNullOrEmpty(errorMessage.HostName))
                            {
                                errorMessage.HostName = job.HostLabel;
                            }
                            if (string.IsNullOrEmpty(errorMessage.HostName))
                            {
                                errorMessage.HostName = job.HostName;
                            }
                            if (string.IsNullOrEmpty(errorMessage.VmGuid))
                            {
                                errorMessage.VmGuid = job.VirtualMachineSystemId;
                            }
                            if (string.IsNullOrEmpty(errorMessage.VmName))
                            {
                                errorMessage.VmName = job.VmName;
                            }
                            // Only an Unknown operation type is overwritten; any type the caller
                            // set is kept.
                            if (errorMessage.OperationType == ErrorMessageOperationType.Unknown)
                            {
                                errorMessage.OperationType = ErrorMessageHandler.ConvertJobTypeToErrorType(job.JobType);
                            }
                            // Each insert has its own try, so one failed save is traced and the
                            // remaining messages are still attempted; the returned Guid is stored
                            // only on the cloned message.
                            try
                            {
                                string errorMessageGuid = errorRepositoryProvider.InsertErrorMessage(errorMessage);
                                errorMessage.Guid = errorMessageGuid;
                            }
                            catch (Exception e)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to save the Error Message to the Error DB", e);
                            }
                        }
                    }
                }

                try
                {
                    // A result the job already carries is kept; otherwise a failure result is
                    // built with ActiveDuration 0 and TotalDuration in whole seconds since
                    // OperationTime, e.g. 90 for a job scheduled 90 seconds ago.
                    if (job.OperationResult == null)
                    {
                        job.OperationResult = new BaseOperationResult
                        {
                            TimeEnded = DateTime.Now,
                            TimeStarted = job.OperationTime,
                            ActiveDuration = 0,
                            JobResult = BaseResult.Failure,
                            TotalDuration = (long)DateTime.Now.Subtract(job.OperationTime).TotalSeconds
                        };
                    }
                    // Briefs are mapped from the caller's list rather than the filled-in clones; a
                    // null list throws here and is traced at the catch below, and the skipped
                    // upsert still runs.
                    job.OperationResult.TopLevelErrorMessageBriefs = ErrorMessageBriefs.Map(errorMessages.ToList());
                }
                catch (Exception e)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Cannot populate Error Message briefs: ", e);
                }

                try
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Instructing Archived Job Provider to Update Job as skipped.  JobId: " + job.ID);
                    // The job is upserted as skipped with a Failure result, whether or not the
                    // steps above succeeded.
                    archivedJobProvider.UpsertJobAsSkipped(job, BaseResult.Failure);
                }
                catch (Exception e)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
            }
        } //MarkJobAsFailedBeforeProcessingIt

        /// <summary>
        /// The RefreshCbt check runs outside any try, so a null job throws to the caller; after it,
        /// three independent steps follow, each in its own try so one failing provider does not
        /// stop the rest.
        /// </summary>
        public static void MarkJobAsCompleted(Job job, string typeName, IArchivedJobProvider archivedJobProvider, IDataVerificationDatabaseProvider dataVerificationDatabaseProvider, ILogProvider logProvider)
        {
            logProvider ??= new BlankLogProvider();

            if (job.JobType.OperationType == JobOperationType.RefreshCbt)
            {
                return;
            }

            try
            {
                logProvider.Trace(
                    typeName,
                    string.Format(
                        "Job with ID {0} is ready. Instruct ArchivedJob Provder to update record in ArchivedJob table. Do NOT remove Job from JobGroup that is currently being processed.",
                        job.ID));
                // Updates the archived record from the job as it stands; the job is not removed
                // from the group being processed.
                archivedJobProvider.Update(job);
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    typeName,
                    string.Format(
                        "Job with ID {0} is ready. Instruct ArchivedJob Provider to update record in ArchivedJob table. ERROR",
                        job.ID),
                    e);
            }

            try
            {
                // Upserts the backup location verification status for the finished job.
                dataVerificationDatabaseProvider.UpsertBackupLocationVerificationStatus(job);
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    typeName,
                    "Job with ID " + job.ID + " is ready. Instruct Data Verification Database Provider to upsert. ERROR",
                    e);
            }

            try
            {
                if (job.JobType.OperationType == JobOperationType.Backup || job.JobType.OperationType == JobOperationType.OffsiteCopy)
                {
                    // OperationResult is cast to the result type matching the operation; a
                    // mismatched or null result throws and is traced at the last catch, skipping
                    // retention handling.
                    var retentionResultsCollection = job.JobType.OperationType == JobOperationType.Backup ? ((BackupOperationResult)job.OperationResult).RetentionResults : ((OffsiteCopyOperationResult)job.OperationResult).RetentionResults;
                    if (retentionResultsCollection != null)
                    {
                        foreach (RetentionResults retentionResults in retentionResultsCollection)
                        {
                            // This stays DateTime.MinValue when any entry carries the
                            // MaxValue-date marker, and for an empty list.
                            var oldestStartFromScratchTimestamp = DateTime.MinValue;
                            // An entry whose OperationTimestamp date equals DateTime.MaxValue's
                            // date is treated as a marker; only when no entry has it is the latest
                            // timestamp computed.
                            if (retentionResults.MaintainedBackupHistoryEntries.All(x => x.OperationTimestamp.Date != DateTime.MaxValue.Date))
                            {
                                // Picks the latest date: VersionTimestamp for backups,
                                // OperationTimestamp for offsite copies; entries dated 1 Jan and 5
                                // Jan give 5 Jan.
                                foreach (DateTime date in retentionResults.MaintainedBackupHistoryEntries.Select(x => job.JobType.OperationType == JobOperationType.Backup ? x.VersionTimestamp : x.OperationTimestamp))
                                {
                                    if (date > oldestStartFromScratchTimestamp)
                                    {
                                        oldestStartFromScratchTimestamp = date;
                                    }
                                }
                            }
                            // For an empty list nothing is marked deleted.
                            foreach (BackupHistory history in retentionResults.MaintainedBackupHistoryEntries)
                            {
                                // A marker entry marks older jobs deleted up to its own
                                // VersionTimestamp with the last argument false, and the loop
                                // moves on to the next entry.
                                if (history.OperationTimestamp.Date == DateTime.MaxValue.Date)
                                {
                                    logProvider.Trace(typeName, "Marking all jobs as deleted due to Start From Scratch");

                                    // The location comes from the retrospective:
                                    // BackedUpToLocation for backups, CopiedToLocation for offsite
                                    // copies; a mismatched retrospective type throws to the catch
                                    // below.
                                    archivedJobProvider.MarkOlderJobsAsDeleted(new HostVmBackupLocationIdentifier() { HostId = job.HostId, VirtualMachineSystemId = job.VirtualMachineSystemId, LocationId = job.JobType.OperationType == JobOperationType.Backup ? ((BackupRetrospective)job.OperationRetrospective).BackedUpToLocation.ID : ((OffsiteCopyRetrospective)job.OperationRetrospective).CopiedToLocation.ID }, job.JobType.OperationType, history.VersionTimestamp, false);
                                }
                                else
                                {
                                    logProvider.Trace(typeName, string.Format("Marking all jobs older than {0} as deleted due to Start From Scratch", oldestStartFromScratchTimestamp));

                                    // Only reached when no entry has the marker, so
                                    // oldestStartFromScratchTimestamp is the computed latest date
                                    // here.
                                    archivedJobProvider.MarkOlderJobsAsDeleted(new HostVmBackupLocationIdentifier() { HostId = job.HostId, VirtualMachineSystemId = job.VirtualMachineSystemId, LocationId = job.JobType.OperationType == JobOperationType.Backup ? ((BackupRetrospective)job.OperationRetrospective).BackedUpToLocation.ID : ((OffsiteCopyRetrospective)job.OperationRetrospective).CopiedToLocation.ID }, job.JobType.OperationType, oldestStartFromScratchTimestamp, true);
                                    // At most one non-marker call is made per RetentionResults,
                                    // since the loop stops after the first non-marker entry.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(
                    typeName,
                    string.Format(
                        "Job with ID {0} is ready. Instruct ArchivedJob Provider to mark record as deleted in ArchivedJob table failed. ERROR",
                        job.ID),
                    e);
            }
        } //MarkJobAsCompleted

        /// <summary>
        /// Unlike the failed-job method, no job fields are filled in; messages are saved as the
        /// caller built them.
        /// </summary>
        public static void SendErrorMessagesForActiveJob(IEnumerable<ErrorMessage> errorMessages, string typeName, IErrorRepositoryProvider errorRepositoryProvider, ILogProvider logProvider)
        {
            logProvider ??= new BlankLogProvider();

            // errorMessages must not be null. There is no guard, and Select would throw. Null
            // entries are skipped.
            foreach (ErrorMessage errorMessage in errorMessages.Where(errorMessage => errorMessage != null).Select(errorMessage => errorMessage.Clone()))
            {
                // This returns rather than skips: the first RefreshCbt message ends the whole
                // method, and messages after it are not saved, while those before it already were.
                if (errorMessage.OperationType == ErrorMessageOperationType.RefreshCbt)
                {
                    return;
                }

                // Each insert has its own try, so a failed save is traced and the loop continues
                // with the next message.
                try
                {
                    string errorMessageGuid = errorRepositoryProvider.InsertErrorMessage(errorMessage);
                    errorMessage.Guid = errorMessageGuid;
                }
                catch (Exception e)
                {
                    // The trace label combines the caller's typeName with this method's name
                    // through GetTypeMethodLabel.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeName, MethodBase.GetCurrentMethod().Name), "Failed to save the Error Message to the Error DB", e);
                }
            }
        } //SendErrorMessagesForActiveJob
    } //class JobHouseKeepingMethods
} //namespace Lannoto.Services.OffsiteServer.Library.Managers
