/*
 * Restores a list of target files from one backup version. It opens the store restore session's
 * mapping database, finds each target's source file there by name and runs a ChannelRestore for
 * it, with one Telemetry instance shared by all targets. Each completed destination is added to
 * the caller's restoredFileList, and per-file statistics are logged after the loop. A failure on
 * any target ends the restore session as failed and stops the remaining targets; once all targets
 * succeed, the session is ended as successful. In sandbox or verify mode, a nonzero corrupt-block
 * count in the shared RestoreContext then becomes an error.
 */
namespace Lannoto.Providers.Deduplication.Operations
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Base.Utilities.String;
    using Lannoto.Common.Tracing;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
    using Lannoto.Contracts.Deduplication.Utils;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.OptionSupport;
    using Lannoto.Providers.Deduplication.DataTransfer;
    using Lannoto.Providers.Deduplication.Stores.Contexts;
    using Lannoto.Providers.Deduplication.Utils;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.OptionSupport;
    using Lannoto.Vmb.SharedContracts.Data.Controllers;

    public class PrimaryRestore : Operation
    {
        /// <summary>
        /// When restoreSessionStarted is true, the caller has already started the session and
        /// StartRestoreSession is skipped. This method still ends the session itself, as failed in
        /// the per-target catch or as successful after the loop. excludeZeros and skipCorrupted are
        /// passed straight to each ChannelRestore.
        /// </summary>
        public void RestoreVm(IConcurrencyConfig concurrencyConfig,
                              ITubeControllerOptions tubeControllerOptions,
                              RestoreDescriptor restoreDescriptor,
                              ITargetDescriptor[] targetDescriptors,
                              List<string> restoredFileList,
                              IControlEvents control,
                              IStoreRestoreSession storeRestoreSession,
                              Store.Contracts.Locations.BackupLocation location,
                              bool sandbox,
                              bool verify,
                              RestoreContext ctx,
                              bool restoreSessionStarted,
                              bool excludeZeros = true,
                              bool skipCorrupted = false)
        {
            try
            {
                Tracer.Info("Starting restore of " + targetDescriptors.Length + " target descriptors", this);

                string type;
                // The two flags give four labels, which are used only for logging: sandbox with
                // verify is "deep verification", sandbox alone is "sandbox", verify alone is
                // "verification", and neither is "normal".
                if (sandbox)
                {
                    type = verify ? "deep verification" : "sandbox";
                }
                else
                {
                    type = verify ? "verification" : "normal";
                }

                Tracer.Info("Restore type: " + type, this);

                using (Tracer.Region("Operation information", this))
                {
                    Tracer.Info("restoreDescriptor", restoreDescriptor, this);
                    Tracer.Info("targetDescriptors", targetDescriptors, this);
                }

                var telemetry = new Telemetry();

                var stats = new List<RestoreStatistics>();

                using (telemetry.GetRootMetric())
                {
                    Tracer.Info("opening mapping db", this);
                    if (!restoreSessionStarted)
                    {
                        storeRestoreSession.StartRestoreSession();
                    }

                    IMappingDatabase mappingDb = storeRestoreSession.GetBackupVersionMappingFile();
                    // The source file list is fetched once and searched again for each target
                    // descriptor.
                    IEnumerable<SourceFile> files = mappingDb.GetSourceFiles();

                    DateTime totalRestoreTimeStart = DateTime.UtcNow;

                    foreach (ITargetDescriptor descriptor in targetDescriptors)
                    {
                        try
                        {
                            Tracer.Info("Begin file restore", descriptor, this);
                            // Filenames are matched to SourcePath case-insensitively with
                            // invariant culture. If several entries differ only in case, the first
                            // one in list order is used.
                            SourceFile sourceFile =
                                files.Where(s => s.Filename.Equals(descriptor.SourcePath, StringComparison.InvariantCultureIgnoreCase))
                                    .FirstOrDefault();

                            if (sourceFile == null)
                            {
                                // This is neither a LannotoException nor a cancellation, so the
                                // catch below wraps it as ALTERR_DEDUP_RESTORE_001 with the
                                // destination file name.
                                throw new FileNotFoundException(descriptor.SourcePath + " not found in SBL source file list.");
                            }

                            // Derived from the backup location type, separately from the
                            // excludeZeros parameter. It is true only for the five listed types
                            // and false for any other, such as a local folder.
                            bool ignoreZeros = location.BackupLocationType == Store.Contracts.BackupLocationType.WelleRixStorage
                                               || location.BackupLocationType == Store.Contracts.BackupLocationType.ScaleOut
                                               || location.BackupLocationType == Store.Contracts.BackupLocationType.WelleRixStorageV2
                                               || location.BackupLocationType == Store.Contracts.BackupLocationType.Azure
                                               || location.BackupLocationType == Store.Contracts.BackupLocationType.Wasabi;

                            using (var channel =
                                new ChannelRestore(restoreDescriptor,
                                                   concurrencyConfig,
                                                   tubeControllerOptions,
                                                   mappingDb,
                                                   storeRestoreSession,
                                                   sourceFile,
                                                   descriptor,
                                                   this,
                                                   control,
                                                   telemetry,
                                                   ctx,
                                                   ignoreZeros,
                                                   sandbox,
                                                   verify,
                                                   excludeZeros,
                                                   skipCorrupted))
                            {
                                channel.Run();
                                // The destination is added only after Run returns normally. If a
                                // later target fails, the entries for earlier targets remain in
                                // the caller's list.
                                restoredFileList.Add(descriptor.DestinationPath);
                                stats.Add(channel.Statistics);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (storeRestoreSession != null)
                            {
                                // The whole restore session is ended as failed before any rethrow,
                                // so a single failed target ends the restore rather than just that
                                // file.
                                storeRestoreSession.EndRestoreSession(GroundLayerOperationStatus.Fail);
                            }

                            Exception originalException = WrappedException.Unwrap(ex);
                            // Unlike the backup path, LannotoError is not in this list, so it gets
                            // the generic wrapping.
                            if (originalException is OperationCanceledException || originalException is LannotoException)
                            {
                                if (ex == originalException)
                                {
                                    throw;
                                }

                                throw originalException;
                            }

                            Tracer.Info("Failed to restore: " + descriptor.SourcePath + " to: " + descriptor.DestinationPath, originalException, this);
                            // The message is the alert code followed by "|^|" and the destination
                            // file name. Its inner exception is the original ex, which may still
                            // be wrapped, not the unwrapped one.
                            originalException = new Exception("ALTERR_DEDUP_RESTORE_001|^|" + Paths.GetFileName(descriptor.DestinationPath), ex);
                            if (ex == originalException)
                            {
                                throw;
                            }

                            throw originalException;
                        }
                        finally
                        {
                            Tracer.Info("End file restore: " + descriptor.SourcePath, this);
                        }
                    }
                    // Times only the target loop; it does not include starting the session or
                    // opening the mapping database.
                    var totalRestoreTime = DateTime.UtcNow - totalRestoreTimeStart;
                    Tracer.Info("Total restore time: " + totalRestoreTime.FormatTimeSpanAsHumanReadable(), this);
                    // Not reached when a target fails, because the catch always throws.
                    storeRestoreSession.EndRestoreSession(GroundLayerOperationStatus.Success);
                }

                using (Tracer.Region("Statistics and Telemetry", this))
                {
                    Tracer.Info("File statistics", stats, this);
                    Tracer.Info("Primary restore telemetry", telemetry, this);
                }

                // Corruption is checked only after the session has ended successfully and
                // statistics were logged. In normal mode, corrupt blocks never raise here. Sandbox
                // with verify throws 005, verify alone throws 004, and sandbox alone throws 003.
                if ((sandbox || verify) && ctx.CorruptBlocks > 0)
                {
                    if (sandbox && verify)
                    {
                        throw new Exception("ALTERR_RESTORECORRUPTION_005");
                    }

                    if (verify)
                    {
                        throw new Exception("ALTERR_RESTORECORRUPTION_004");
                    }

                    throw new Exception("ALTERR_RESTORECORRUPTION_003");
                }
            }
            finally
            {
                if (skipCorrupted)
                {
                    // Because this sits in finally, the corrupt-block count is logged for
                    // skipCorrupted runs even when the restore throws.
                    Tracer.Info($"Corrupt blocks encountered: {ctx.CorruptBlocks}", this);
                }
            }
        }
    }
}
