/*
 * Backs up a set of source files, such as VM disks, into a deduplicating store session one at a
 * time, with one SessionBackupContext shared by all of them. BackupVm validates the descriptors,
 * opens the telemetry root metric and the context, and then calls BackupFile for each source.
 * BackupFile runs a ChannelPrimaryBackup between start and end file calls on both the store
 * session and the context. It turns failures into warnings or DedupExceptions. If BackupVm fails,
 * it looks for network-drop Windows errors in the exception chain and untracks the version's
 * blocks before rethrowing. On success it shows a finalizing state and returns the statistics the
 * context gathered.
 */
namespace Lannoto.Providers.Deduplication.Operations
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Base.Utilities.DebugTesting;
    using Lannoto.Base.Utilities.SourceFileTypes;
    using Lannoto.Common.Error;
    using Lannoto.Common.Tracing;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Deduplication;
    using Lannoto.Contracts.Deduplication.Utils;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.OptionSupport;
    using Lannoto.Contracts.Interfaces.Replication;
    using Lannoto.Providers.CoreStuff;
    using Lannoto.Providers.Deduplication.Contracts;
    using Lannoto.Providers.Deduplication.Contracts.Statistics;
    using Lannoto.Providers.Deduplication.DataTransfer;
    using Lannoto.Providers.Deduplication.Stores.Contexts;
    using Lannoto.Providers.Deduplication.Utils;
    using Lannoto.Resources.Strings;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.OptionSupport;
    using OperationHelpers = Lannoto.Providers.Deduplication.Utils.OperationHelpers;

    public class PrimaryBackup : Operation
    {
        /// <summary>
        /// Win32 sharing violation code, meaning the file is used by another process. BackupFile
        /// passes it to OperationHelpers.FindWinError against the unwrapped exception.
        /// </summary>
        private const int win32SharingViolation = 32;
        /// <summary>
        /// Win32 codes for an unexpected network error (59) and a network name that is no longer
        /// available (64). BackupVm searches exception messages for text forms of these two codes.
        /// </summary>
        private const int ERROR_UNEXP_NET_ERR = 59;
        private const int ERROR_NETNAME_DELETED = 64;

        /// <summary>
        /// Passed as the last action to CoreUtil.PerformMandatoryActions in BackupFile's finally
        /// block, with the source's OriginalPath. It is therefore requested after failed files as
        /// well as successful ones.
        /// </summary>
        public Action<string> OnFileBackedUp;

        /// <summary>
        ///     Backs up individual file to the specified repository while enforcing certain constraints.
        /// </summary>
        private void BackupFile(
            BackupDescriptor backupDescriptor,
            BackupOperationDescriptor backupDescriptorSbl,
            SessionBackupContext sessionBackupContext,
            ExtendedStoreSourceDescriptor sourceDescriptor,
            IStoreBackupSession storeBackupSession,
            IControlEvents controlEvents)
        {
            try
            {
                // Starts the store session first and the context second. The finally block ends
                // them in the reverse order: the context first, then the store session.
                storeBackupSession.StartFileBackup(sourceDescriptor, null);

                sessionBackupContext.BeginFileBackup(sourceDescriptor, sessionBackupContext.BlockSizeParameters);

                using (var channel =
                    new ChannelPrimaryBackup(
                        backupDescriptor,
                        sourceDescriptor,
                        sessionBackupContext,
                        this,
                        controlEvents,
                        storeBackupSession,
                        backupDescriptorSbl))
                {
                    // The channel's splitter type is stored in the shared context before Run, and
                    // it is reset for every file because the context outlives each channel.
                    sessionBackupContext.SetSplitterType(channel.SplitterType);
                    channel.Run();
                }
            }
            catch (Exception ex)
            {
                // The unwrapped exception is used for the error-code search and the type checks
                // below, so a wrapper does not hide the real cause.
                Exception originalException = WrappedException.Unwrap(ex);

                // The remote process cannot access the file "name.vfd" because it is being used by another process - VHD mount only
                // The process cannot access the file because it is being used by another process.
                if (OperationHelpers.FindWinError(originalException, new[] { win32SharingViolation }) != null &&
                    Path.GetExtension(sourceDescriptor.OriginalPath) == ".vfd")
                {
                    Tracer.Warn($"Warning - Virtual floppy disk in use {Paths.GetFileName(sourceDescriptor.OriginalPath)}",
                        originalException, this);
                    var dedupException = new DedupException(DedupException.Codes.SourceFileInUse);
                    // The warning is built from a SourceFileInUse DedupException, stamped with
                    // local time, and then forced to Warning severity before it is added to this
                    // operation's WarningMessages.
                    var errorMessage = Lannoto.Store.AosV7.ErrorMessageHandler.BuildFromException(DateTime.Now, dedupException);
                    errorMessage.Severity = ErrorMessageSeverity.Warning;
                    this.WarningMessages.Add(errorMessage);
                }
                else
                {
                    Tracer.Info($"Failed to backup {Paths.GetFileName(sourceDescriptor.OriginalPath)}", originalException, this);
                    // Cancellation and Lannoto's own exception types propagate without further
                    // wrapping. When ex itself is that exception, the bare throw keeps its stack
                    // trace; otherwise the unwrapped inner exception is thrown in place of its
                    // wrapper.
                    if (originalException is OperationCanceledException || originalException is LannotoException ||
                        originalException is LannotoError)
                    {
                        if (ex == originalException)
                        {
                            throw;
                        }

                        throw originalException;
                    }

                    if (originalException is TimeoutException)
                    {
                        // A timeout gets a DedupServiceTimeoutError layer, which then becomes the
                        // inner exception of the SourceFileBackupError built next. The timeout
                        // therefore ends up two levels below the thrown exception.
                        originalException = new DedupException(DedupException.Codes.DedupServiceTimeoutError, originalException);
                    }

                    // Every other failure is reported as SourceFileBackupError carrying the
                    // source's OriginalPath, so callers can tell which file failed.
                    originalException = new DedupException(
                        DedupException.Codes.SourceFileBackupError,
                        originalException,
                        sourceDescriptor.OriginalPath);

                    if (ex == originalException)
                    {
                        throw;
                    }

                    throw originalException;
                }
            }
            finally
            {
                Tracer.Info("End file backup: " + Paths.GetFileName(sourceDescriptor.OriginalPath), this);
                // Runs on success, on the swallowed ".vfd" warning and on every rethrown failure.
                // The store session and context are ended and the callback is invoked for each
                // file that was started.
                CoreUtil.PerformMandatoryActions(
                    () => sessionBackupContext.EndFileBackup(),
                    () => storeBackupSession.EndFileBackup(),
                    () => this.OnFileBackedUp?.Invoke(sourceDescriptor.OriginalPath));
            }
        }

        /// <summary>
        /// Preconditions: a first backup must be a Milestone, the CDP backup type must not be
        /// Unknown, telemetry must not be null, and every source carrying a PreviousTimestamp must
        /// match the backup descriptor's. All of these are checked before any context or store work
        /// begins.
        /// </summary>
        public IBackupStatisticsReport BackupVm(IBackupOptions backupOptions,
            IConcurrencyConfig concurrencyConfig,
            ITubeControllerOptions tubeControllerOptions,
            BackupDescriptor backupDescriptor,
            IList<ExtendedStoreSourceDescriptor> sourceDescriptors,
            IControlEvents controlEvents,
            IVmReplicationSourceManager vmReplicationSourceManager,
            BackupOperationDescriptor backupDescriptorSbl,
            IStoreBackupSession storeBackupSession,
            BlockSizeParameters blockSizeParameters,
            Telemetry telemetry)
        {
            if ((backupDescriptor.FirstBackup) && (backupDescriptor.CdpBackupType != CdpBackupType.Milestone))
            {
                throw new ArgumentException("First backup is not a milestone", nameof(backupDescriptor.CdpBackupType));
            }

            if (backupDescriptor.CdpBackupType == CdpBackupType.Unknown)
            {
                throw new ArgumentException("CdpBackupType is unknown", nameof(backupDescriptor.CdpBackupType));
            }

            if (telemetry == null)
            {
                throw new ArgumentNullException(nameof(telemetry));
            }

            SessionBackupContext sessionBackupContext;

            foreach (ExtendedStoreSourceDescriptor item in sourceDescriptors)
            {
                // A source with a null PreviousTimestamp always passes. A non-null one must equal
                // the descriptor's, and the static Equals also handles a null on the descriptor
                // side. For example, a source dated one day later than the descriptor throws with
                // both times in the message.
                if ((item.PreviousTimestamp != null) && (!Equals(backupDescriptor.PreviousTimestamp, item.PreviousTimestamp)))
                {
                    throw new ArgumentException(string.Format(
                        "Ambiguous PreviousTimestamp: SourceDescriptor={0:yyyy'-'MM'-'dd'T'HH':'mm':'ssK} BackupDescriptor={1:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}",
                        item.PreviousTimestamp,
                        backupDescriptor.PreviousTimestamp));
                }
            }

            // The root metric and the context are both disposed when this block exits, including
            // when an exception propagates from the catch below.
            using (telemetry.GetRootMetric())
            using (sessionBackupContext =
                new SessionBackupContext(
                    backupOptions,
                    concurrencyConfig,
                    tubeControllerOptions,
                    backupDescriptor,
                    sourceDescriptors,
                    storeBackupSession,
                    vmReplicationSourceManager,
                    blockSizeParameters,
                    telemetry))
            {
                try
                {
                    // Sources are backed up sequentially in list order. The first error that
                    // BackupFile rethrows stops the loop and skips the remaining sources.
                    foreach (ExtendedStoreSourceDescriptor sourceDescriptor in sourceDescriptors)
                    {
                        using (Tracer.Region("Processing data transfer for: " + sourceDescriptor.OriginalPath, this))
                        {
                            BackupFile(
                                backupDescriptor,
                                backupDescriptorSbl,
                                sessionBackupContext,
                                sourceDescriptor,
                                storeBackupSession,
                                controlEvents);

                            // The AfterBackupVmdk rollback test stage is invoked only after
                            // sources classified as Hyper-V or VMware disk files.
                            if (SourceFileTypes.IsFileHyperVDisk(
                                    sourceDescriptor.OriginalPath) // Relative path for Hyper-V VM disks on secondary
                                || SourceFileTypes.IsFileVmwareDisk(
                                    sourceDescriptor
                                        .OriginalPath))                 // Absolute path for configurations copied from VMware datastore
                            {
                                RollbackTest.TestRollback(RollbackTest.RollbackStage.AfterBackupVmdk);
                            }
                        }
                    }

                    // TCP transfer completed.
                    // At this point there's local processing that needs to complete to make sure all the data's resent if 
                    // more was reported as consumed. this can take a while in cases of very large files. for this reason,
                    // we're showing a marquee in the UI, until completion of the second part, where each block in every source
                    // descriptor gets to be pre-processed by the CheckMissingBlocks() method.
                    this.Progress.ShowMarquee = true;
                    // Abort is disabled and the sub-operation code is set before firing. The
                    // parameterless FireProgressEvent reports the finalizing state with whatever
                    // Current and Total the channels left.
                    this.Progress.AllowAbort = false;
                    this.Progress.CurrentSubOperationCode = "FinalizingFile";
                    FireProgressEvent();
                }

                catch (Exception e)
                {
                    try
                    {
                        // Builds one search key per code, each of the form "[" +
                        // CommonStrings.WindowsError + " 59]" or the same with 64. Matching is by
                        // substring of Exception.Message, not by any numeric error field.
                        string[] keys = new int[] { ERROR_UNEXP_NET_ERR, ERROR_NETNAME_DELETED }
                            .Select(code => "[" + CommonStrings.WindowsError + " " + code.ToString(CultureInfo.InvariantCulture) + "]")
                            .ToArray();

                        Tracer.Info("Checking for Windows errors that indicate possible corruption", this);

                        Exception ex = e;
                        string foundKey;
                        // Walks from the outermost exception inward and stops at the first message
                        // that contains either key. For example, if only the second inner
                        // exception mentions 64, foundKey is that key and the deeper exceptions
                        // are not examined.
                        do foundKey = keys.FirstOrDefault(key => ex.Message.Contains(key));
                        while ((foundKey == null) && ((ex = ex.InnerException) != null));

                        if (foundKey != null)
                        {
                            Tracer.Info("Untracking blocks due to:" + foundKey, this);
                            // The original exception e is marked as a network-drop error before
                            // untracking. It is marked as having had a recovery action only if
                            // UntrackBackupVersionBlocksFromDedupService returns without throwing.
                            OperationHelper.IndicateNetworkDropErrorDetected(e);
                            try
                            {
                                // No known blocks as transfer stopped in middle. Intent only.
                                storeBackupSession.UntrackBackupVersionBlocksFromDedupService();
                                OperationHelper.IndicateRecoveryActionTaken(e);
                            }
                            catch (Exception ex2)
                            {
                                // An untracking failure is only logged, so it never replaces the
                                // original backup exception.
                                Tracer.Warn("Failed wile untracking blocks: ", ex2, this);
                            }
                            finally
                            {
                                Tracer.Info("Done untracking blocks", this);
                            }
                        }
                        else
                        {
                            Tracer.Error("Did not find Windows errors that indicate possible corruption", e, this);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any error during the diagnosis is logged and swallowed, so the bare
                        // throw below always rethrows e with its original stack trace.
                        Tracer.Warn("Failed during exception handling: ", ex, this);
                    }

                    // Propagate the original exception
                    throw;
                }
            }

            // Reached only when every source and the finalizing progress report completed without
            // an exception.
            RollbackTest.TestRollback(RollbackTest.RollbackStage.AfterBackupAllFilesComplete);
            // StatsAllFiles is the total the shared context built up across all sources.
            return new PrimaryBackupStatisticsReport(sessionBackupContext.StatsAllFiles, telemetry);
        }
    }
}
