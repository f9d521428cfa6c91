/*
 * Backs up the files of a Hyper-V virtual machine through a data-transfer provider, using
 * changed-block tracking (CBT) change sets where they validate. MainBackupOperations first runs
 * HandleCbtLogic, which sets each modified, non-excluded file's CbtStatus and ChangeId and, for
 * valid files, builds a temporary change database recorded in CbtDatabaseFiles. The transfer loop
 * then passes that status and database path into each file's descriptor and polls the provider
 * until it finishes. After the base post-backup work, UpdateXmlReferences edits the backed-up VM
 * configuration XML so skipped ISOs and excluded disks are no longer referenced, and a successful
 * job ends with old change sets for the VM being deleted. SavedCbtStatusForBackupResult is shared
 * state that several of these steps set or downgrade to summarize CBT for the whole backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Logging;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.ExtendedData;
using Lannoto.Contracts.Data.Files;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5
{
    namespace LocalControllers
    {
        /// <summary>
        /// Hyper-V backup controller whose overrides (MainBackupOperations, HandleVssResult, the
        /// PlatformSpecific hooks and PostBackupOperations) plug into BaseBackupController.
        /// </summary>
        public class HyperVBackupController : BaseBackupController
        {
            #region Variables

            /// <summary>
            /// Maps a source file path to the validation reason text recorded when
            /// SkipCbtForAllBackupFiles invalidates CBT for that file; a second Add for the same
            /// path throws ArgumentException.
            /// </summary>
            private readonly SortedList<string, string> cbtSkippedReason = new SortedList<string, string>();

            #endregion Variables

            #region Constructors

            /// <summary>
            /// Passes every argument straight to the base controller; no Hyper-V state is set up
            /// here.
            /// </summary>
            public HyperVBackupController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "") : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
            {
            }

            #endregion

            #region Misc Private

            /// <summary>
            /// Reads the VM's last power-on time from its configuration XML under the ProgramData
            /// Hyper-V folder; for vmId "abc" the path is
            /// &lt;ProgramData&gt;\&lt;MicrosoftHyperVFolder&gt;\abc.xml. Every failure, including
            /// an empty vmId, is logged and turned into DateTime.MinValue, so the caller gets a
            /// sentinel value instead of an exception.
            /// </summary>
            private DateTime GetVmLastPoweredOn(string vmId)
            {
                string methodLabel = MethodBase.GetCurrentMethod().Name;

                try
                {
                    // The throw lands in the catch below, so an empty id also yields MinValue
                    // rather than reaching the caller.
                    if (string.IsNullOrEmpty(vmId))
                    {
                        throw new ArgumentNullException("vmId");
                    }

                    Log(methodLabel, "Getting file list from XML files", null);

                    var programData = Environment.GetEnvironmentVariable("PROGRAMDATA") ?? @"C:\\ProgramData\\";

                    programData = Paths.Combine(programData, FileAndFolderNames.MicrosoftHyperVFolder);
                    programData = Paths.Combine(programData, vmId + ".xml");

                    Log(methodLabel, "Calculated config file path as: " + programData, null);

                    var dt = ProviderFactory.GetHyperVConfig(programData, Logger).LastPoweredOnDateTime;

                    // A MinValue from the config parser is treated as a failure, so parse problems
                    // and real errors return the same MinValue result.
                    if (dt == DateTime.MinValue)
                    {
                        throw new Exception("LastPoweredOnDateTime is null or minvalue/unable to parse");
                    }

                    Log(methodLabel, "vmId: " + vmId + " LastPoweredOnDateTime: " + dt, null);
                    return dt;
                }
                catch (Exception ex)
                {
                    Log(methodLabel, "Cannot get VM last powered on time", ex);
                    return DateTime.MinValue;
                }
            }

            private void AddCbtWarning(string exceptionText)
            {
                if (!AddedCbtWarning && VirtualMachine.BackupSettings.CbtEnabled && !CbtStealthMode.Enabled)
                {
                }
            }

            #endregion Misc Private

            #region Private Methods

            /// <summary>
            /// Decides, file by file, whether a change set can be used for this backup and, if so,
            /// builds a temporary change database for the file. MainBackupOperations runs this
            /// before its transfer loop and reads CbtDatabaseFiles only for files left in
            /// CbtEnabled status. A failed validation on any one file ends the loop and invalidates
            /// CBT for every modified, non-excluded file.
            /// </summary>
            private void HandleCbtLogic()
            {
                string method = MethodBase.GetCurrentMethod().Name;

                // Filled by ValidateCbtForDrive's out parameter and passed on to
                // SkipCbtForAllBackupFiles when validation fails.
                ValidationStatus reason = 0;
                ICbtChangesetProvider cbtChangesetProvider;
                ICbtCoreProvider cbtCoreProvider;

                try
                {
                    // The tracking folder comes from the profile unless TempFolderOverride is set;
                    // PlatformSpecificFollowUpOperations repeats the same choice, so both steps
                    // open providers on the same tracking location.
                    string cbtTrackingPath = ProviderFactory.ProfileFolderProvider.CbtTrackingFolder;

                    if (!string.IsNullOrEmpty(ProviderFactory.ProfileFolderProvider.TempFolderOverride))
                    {
                        cbtTrackingPath = Paths.Combine(ProviderFactory.ProfileFolderProvider.TempFolderOverride, FileAndFolderNames.CbtTrackingFolder);
                        Log(method, $"Override CBT Tracking Path path set to {cbtTrackingPath}");
                    }

                    Log(method, "Getting CBT providers...", null);
                    ProviderFactory.GetCbtProviders(cbtTrackingPath, out cbtCoreProvider, out cbtChangesetProvider);
                    Log(method, "Done.", null);
                }
                catch (Exception ex)
                {
                    // Getting providers is not fatal here: both become null, and the loop below
                    // then marks each file CbtNotSupported when CBT or stealth mode is on.
                    Log(method, "GetCbtProviders", ex);
                    cbtChangesetProvider = null;
                    cbtCoreProvider = null;
                }

                // Only files marked Modified and not Excluded take part; MainBackupOperations and
                // the call to SkipCbtForAllBackupFiles use the same filter.
                foreach (var backupFile in NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded))
                {
                    Log(method, "Processing: " + backupFile.SourceFilePath, null);

                    // Provider availability is checked when CBT or stealth mode is enabled, since
                    // the providers are dereferenced further down. Faults are checked only when
                    // CBT is enabled.
                    if (VirtualMachine.BackupSettings.CbtEnabled || CbtStealthMode.Enabled)
                    {
                        if (cbtCoreProvider == null || cbtChangesetProvider == null)
                        {
                            backupFile.CbtStatus = BackupCbtStatus.CbtNotSupported;
                            SavedCbtStatusForBackupResult = BackupCbtStatus.CbtNotSupported;
                            Log(method, "One or more CBT providers is null.", null);

                            AddCbtWarning("ALTERR_HYPERVCBT_001");
                            continue;
                        }
                    }

                    // Fault checks apply only when CBT is enabled; with stealth mode alone a
                    // faulted provider still reaches the validation below.
                    if (VirtualMachine.BackupSettings.CbtEnabled)
                    {
                        if (cbtCoreProvider.FaultedState || cbtChangesetProvider.FaultedState)
                        {
                            backupFile.CbtStatus = BackupCbtStatus.CbtProviderFailed;
                            SavedCbtStatusForBackupResult = BackupCbtStatus.CbtProviderFailed;
                            Log(method, "One or more CBT providers is in a faulted state.", null);

                            AddCbtWarning("ALTERR_HYPERVCBT_001");
                            continue;
                        }
                    }

                    // Order of checks: disabled by user, then an untrackable file type, then the
                    // change-set lookup; the untrackable branch leaves
                    // SavedCbtStatusForBackupResult unchanged.
                    if (!VirtualMachine.BackupSettings.CbtEnabled && !CbtStealthMode.Enabled)
                    {
                        SavedCbtStatusForBackupResult = BackupCbtStatus.CbtDisabledByUser;
                        backupFile.CbtStatus = BackupCbtStatus.CbtDisabledByUser;
                        Log(method, "CBT is disabled by user", null);
                    }
                    else if (!SourceFileTypes.IsFileChangeBlockTrackable(backupFile.SourceFilePath))
                    {
                        backupFile.CbtStatus = BackupCbtStatus.CbtNotSupportedDisk;
                        Log(method, "CBT is not supported - file is non-trackable", null);
                    }
                    else
                    {
                        // Change sets are matched to the source path case-insensitively, so
                        // "C:\VM\Disk.vhdx" and "c:\vm\disk.vhdx" find the same entry.
                        bool hasChangeset = BackupParameters.CbtChangesets.Any(changeset =>
                        {
                            return changeset.Key.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase);
                        });

                        Log(method, "Changeset available: " + hasChangeset, null);
                        Log(method, "Stealth mode: " + CbtStealthMode.Enabled, null);

                        if (hasChangeset)
                        {
                            // ChangeId is set before any validation, so the file carries the
                            // current change id even when it has no previous id or its CBT status
                            // ends up as something other than enabled.
                            backupFile.ChangeId = BackupParameters.CbtChangesets.First(f => f.Key.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)).Value;
                            Log(method, "Set change id to " + backupFile.ChangeId, null);

                            if (!string.IsNullOrEmpty(backupFile.PreviousChangeId))
                            {
                                Log(method, "Checking validity of previous change ID: " + backupFile.PreviousChangeId, null);

                                // May be DateTime.MinValue if the VM's config could not be read;
                                // the value is passed to validation as is.
                                var lastPoweredOn = GetVmLastPoweredOn(VirtualMachine.VirtualMachineSystemId);

                                // Only the path of CbtIgnoreUptime.dat is built here; what its
                                // presence means is up to ValidateCbtForDrive.
                                string cbtIgnoreUptimePath = Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "CbtIgnoreUptime.dat");

                                // Reaching this call implies both providers are non-null, because
                                // the null check above skips the file otherwise.
                                if (cbtChangesetProvider.ValidateCbtForDrive(
                                        VirtualMachine.VirtualMachineSystemId,
                                        backupFile.SourceFilePath,
                                        backupFile.PreviousChangeId,
                                        lastPoweredOn,
                                        cbtIgnoreUptimePath,
                                        out reason))
                                {
                                    Log(method, "CBT is available", null);
                                    // Stealth mode yields CbtStealthModeEnabled, which
                                    // MainBackupOperations does not count as CbtEnabled, so such
                                    // files get the CBT flag off and an empty database path in
                                    // their descriptor.
                                    backupFile.CbtStatus = CbtStealthMode.Enabled ? BackupCbtStatus.CbtStealthModeEnabled : BackupCbtStatus.CbtEnabled;

                                    var cbtDataProvider = ProviderFactory.GetCbtChangesProviderInstance();

                                    try
                                    {
                                        // Two separate names, each made unique by a GUID: the raw
                                        // database is created at cbtDbTempName and the reordered
                                        // result is written to cbtChangesTempName, which is the
                                        // one registered for the transfer.
                                        var cbtChangesTempName = Paths.Combine(TemporaryFolderProvider.FolderPath, $"CBT_{backupFile.BackupFileName}_{Guid.NewGuid()}");
                                        var cbtDbTempName = Paths.Combine(TemporaryFolderProvider.FolderPath, $"CBT_{backupFile.BackupFileName}_{Guid.NewGuid()}");

                                        Log(method, "CBT database file: " + cbtChangesTempName, null);
                                        Log(method, "CBT database file temp: " + cbtDbTempName, null);

                                        cbtDataProvider.CreateDatabase(cbtDbTempName, Logger);

                                        int totalChangesProcessed = 0;
                                        int totalChangesSkipped = 0;
                                        long lastSkippedOffset = 0;

                                        foreach (var offset in cbtChangesetProvider.GetChangeSetForDrive_YieldPair(Job.VirtualMachineSystemId, backupFile.SourceFilePath, backupFile.PreviousChangeId))
                                        {
                                            // Offsets at or past OriginalSize are counted and
                                            // skipped, with only the first and the last logged;
                                            // for a 1,000,000-byte file, offsets 1,048,576 and
                                            // 1,179,648 are both skipped, the first logged here
                                            // and the last after the loop.
                                            if (offset >= backupFile.OriginalSize)
                                            {
                                                if (totalChangesSkipped == 0)
                                                {
                                                    Log(method, $"Offset {offset} is first offset BEYOND file size {backupFile.OriginalSize}, skipping");
                                                }

                                                lastSkippedOffset = offset;
                                                totalChangesSkipped++;
                                                continue;
                                            }

                                            totalChangesProcessed++;
                                            // Each change covers up to 131072 bytes, clipped to
                                            // the end of the file: with OriginalSize 300000,
                                            // offset 0 gives 131072 and offset 262144 gives
                                            // min(131072, 37856) = 37856. The length never exceeds
                                            // 131072, so it fits in an int.
                                            cbtDataProvider.AddCbtChange(offset, (int)Math.Min(131072L, backupFile.OriginalSize - offset));
                                        }

                                        if (totalChangesSkipped > 0)
                                        {
                                            Log(method, $"Offset {lastSkippedOffset} is last offset BEYOND file size {backupFile.OriginalSize}, skipping");
                                        }

                                        Log(method, $"Total number of changes (skipped) BEYOND file size for file = {totalChangesSkipped} ({backupFile.SourceFilePath})");
                                        Log(method, $"Total number of changes for file = {totalChangesProcessed} ({backupFile.SourceFilePath})");

                                        // Changes are closed before ReorderChangesHyperVCbt reads
                                        // the raw database at cbtDbTempName and writes the
                                        // reordered file.
                                        cbtDataProvider.CloseCbtChanges();

                                        Thread.Sleep(500);
                                        cbtDataProvider.ReorderChangesHyperVCbt(cbtDbTempName, cbtChangesTempName, Logger);

                                        // MainBackupOperations looks this entry up by source path
                                        // for files whose status is CbtEnabled; it is added only
                                        // after every step above succeeds.
                                        CbtDatabaseFiles.Add(backupFile.SourceFilePath, cbtChangesTempName);
                                    }
                                    catch (Exception e)
                                    {
                                        // A failure while building the database affects only this
                                        // file, which becomes CbtError; the loop continues with
                                        // the next file, and this one is then transferred without
                                        // a change database.
                                        AddCbtWarning("ALTERR_HYPERVCBT_002");

                                        backupFile.CbtStatus = BackupCbtStatus.CbtError;

                                        // The overall result is downgraded only while it is still
                                        // CbtEnabled, so an earlier, different status is kept.
                                        if (SavedCbtStatusForBackupResult == BackupCbtStatus.CbtEnabled)
                                        {
                                            SavedCbtStatusForBackupResult = BackupCbtStatus.CbtError;
                                        }

                                        Log(method, "Exception during cbt GetChangeSetForDrive_YieldPair", e);
                                    }
                                }
                                else
                                {
                                    // The return below ends the per-file loop;
                                    // SkipCbtForAllBackupFiles then revisits every modified,
                                    // non-excluded file, including ones already set to CbtEnabled
                                    // earlier in this loop, and overwrites their status.
                                    Log(method, "CBT failed validation: " + reason, null);
                                    Log(method, "Skipping CBT for all drives in VM due to reason: " + reason);

                                    // The validation reason is stored alongside the overall status
                                    // only when that status was still CbtEnabled.
                                    if (SavedCbtStatusForBackupResult == BackupCbtStatus.CbtEnabled)
                                    {
                                        SavedCbtStatusForBackupResult = BackupCbtStatus.CbtInvalidated;
                                        SavedCbtValidationForBackupResult = reason;
                                    }

                                    SkipCbtForAllBackupFiles(NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded), reason, cbtCoreProvider.FaultedState, cbtChangesetProvider.FaultedState);

                                    AddCbtWarning("ALTERR_HYPERVCBT_002");
                                    return;
                                }
                            }
                            else
                            {
                                Log(method, "CBT: no previous change id", null);
                                // The overall result becomes CbtNoPreviousChangeId only if it was
                                // still CbtEnabled.
                                backupFile.CbtStatus = BackupCbtStatus.CbtNoPreviousChangeId;

                                if (SavedCbtStatusForBackupResult == BackupCbtStatus.CbtEnabled)
                                {
                                    SavedCbtStatusForBackupResult = BackupCbtStatus.CbtNoPreviousChangeId;
                                }
                            }
                        }
                        else
                        {
                            Log(method, "CBT: File does not have a changeset and is not being tracked by driver", null);
                            // The overall result is not changed for a file without a change set.
                            backupFile.CbtStatus = BackupCbtStatus.CbtFileDoesNotHaveAChangeset;
                        }
                    }

                    Log(method, "PreviousChangeId: " + backupFile.PreviousChangeId + " ChangeId: " + backupFile.ChangeId, null);
                }
            }

            /// <summary>
            /// Assigns CBT statuses after a validation failure, in the same order of checks as
            /// HandleCbtLogic, but marks trackable files that have a change set as CbtInvalidated
            /// instead of validating them. The two fault flags are read once by the caller, so they
            /// are the same for every file. Each file is handled in its own try, so an exception
            /// marks only that file CbtNotSupported and the rest are still processed.
            /// </summary>
            private void SkipCbtForAllBackupFiles(IEnumerable<BackupFile> backupFiles, ValidationStatus reason, bool isCbtCoreProviderFaulted, bool isCbtChangesetProviderFaulted)
            {
                string method = MethodBase.GetCurrentMethod().Name;

                foreach (var backupFileToSkip in backupFiles)
                {
                    try
                    {
                        Log(method, "Backup file: " + backupFileToSkip.SourceFilePath);

                        // If either provider is faulted, every file becomes CbtProviderFailed and
                        // the remaining checks are skipped.
                        if (isCbtCoreProviderFaulted | isCbtChangesetProviderFaulted)
                        {
                            backupFileToSkip.CbtStatus = BackupCbtStatus.CbtProviderFailed;
                            SavedCbtStatusForBackupResult = BackupCbtStatus.CbtProviderFailed;
                            Log(method, "One or more CBT providers is in a faulted state.");
                            continue;
                        }

                        if (!VirtualMachine.BackupSettings.CbtEnabled && !CbtStealthMode.Enabled)
                        {
                            backupFileToSkip.CbtStatus = BackupCbtStatus.CbtDisabledByUser;
                            SavedCbtStatusForBackupResult = BackupCbtStatus.CbtDisabledByUser;
                            Log(method, "CBT is disabled by user");
                        }
                        else if (!SourceFileTypes.IsFileChangeBlockTrackable(backupFileToSkip.SourceFilePath))
                        {
                            backupFileToSkip.CbtStatus = BackupCbtStatus.CbtNotSupportedDisk;
                            Log(method, "CBT is not supported - file is non-trackable");
                        }
                        else
                        {
                            bool hasChangeset = BackupParameters.CbtChangesets.Any(changeset =>
                            {
                                return changeset.Key.Equals(backupFileToSkip.SourceFilePath, StringComparison.OrdinalIgnoreCase);
                            });
                            Log(method, "Changeset available: " + hasChangeset);

                            if (hasChangeset)
                            {
                                // The reason is recorded before the status is changed; if the same
                                // path is added twice, Add throws and the catch below marks that
                                // file CbtNotSupported.
                                cbtSkippedReason.Add(backupFileToSkip.SourceFilePath, reason.ToString());

                                backupFileToSkip.CbtStatus = BackupCbtStatus.CbtInvalidated;
                                // Invalidated files still receive the current ChangeId, as in
                                // HandleCbtLogic.
                                backupFileToSkip.ChangeId = BackupParameters.CbtChangesets.First(f => f.Key.Equals(backupFileToSkip.SourceFilePath, StringComparison.OrdinalIgnoreCase)).Value;
                                Log(method, "Setting cbtstatus to " + backupFileToSkip.CbtStatus + " and changeId to " + backupFileToSkip.ChangeId);
                            }
                            else
                            {
                                Log(method, "File does not have a changeset and is not being tracked by driver");
                                backupFileToSkip.CbtStatus = BackupCbtStatus.CbtFileDoesNotHaveAChangeset;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception for one file sets both the file and the overall result to
                        // CbtNotSupported, replacing whatever status was set earlier in this
                        // iteration.
                        backupFileToSkip.CbtStatus = BackupCbtStatus.CbtNotSupported;
                        SavedCbtStatusForBackupResult = BackupCbtStatus.CbtNotSupported;
                        Log(method, "Exception during SkipCbtForAllBackupFiles", ex);
                    }
                }
            }

            #endregion

            #region PrePostOperations

            /// <summary>
            /// Runs the CBT decisions, then transfers each modified, non-excluded file in turn
            /// through a data-transfer provider, polling once per second until it reports a final
            /// result. An Error result rethrows the provider's exception and Abort throws
            /// OperationCanceledException; either leaves this method, so later files are not
            /// transferred.
            /// </summary>
            protected override void MainBackupOperations()
            {
                string method = MethodBase.GetCurrentMethod().Name;
                Log(method, "Main backup operations...");

                ProgressObject.CurrentSubOperationCode = "BACKING_UP";
                SetProgressObject(ProgressObject, false);

                Log(method, "Finished getting details. Total size calculated = " + NewBackupHistoryEntry.OriginalSize, null);
                // Total is set to the whole entry's size for this progress update and then reset
                // to 0 for each file below.
                ProgressObject.Total = NewBackupHistoryEntry.OriginalSize;

                Log(method, "Starting file backups...");

                HandleCbtLogic();

                foreach (var backupFile in NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded))
                {
                    // Additional exclusions are matched on the pair's Value against the source
                    // path, case-insensitively; GetAndUpdateXmlFileExclusions looks for the Key
                    // instead.
                    if (BackupParameters.AdditionalExclusions.Any(excludedFilePair => excludedFilePair.Value.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log(method, "Skipping additional exclude: " + backupFile.SourceFilePath);
                        continue;
                    }

                    // Per-file progress starts in marquee mode with abort disallowed; FileCurrent
                    // counts files started, not files finished.
                    ProgressObject.Current = 0;
                    ProgressObject.Total = 0;
                    ProgressObject.CurrentSubOperationCode = "BACKING_UP";
                    ProgressObject.FileCurrent++;
                    ProgressObject.ShowMarquee = true;
                    ProgressObject.AllowAbort = false;
                    ProgressObject.CurrentFilePath = backupFile.SourceFilePath;
                    ProgressObject.ShowingCurrentInBytes = false;

                    SetProgressObject(ProgressObject, false);
                    // The abort check runs before the log region and try block, so an abort here
                    // leaves no region open.
                    CheckControllerAbort();

                    // Each file's work is wrapped in a log region; the finally below closes it
                    // whether the transfer succeeds or throws.
                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), method), "Processing data transfer for: " + backupFile.SourceFilePath);

                    try
                    {
                        // First throws InvalidOperationException when no BackupSourceFiles entry
                        // matches the path; the exception leaves the method after the finally
                        // closes the log region.
                        var sourceFile = BackupParameters.BackupSourceFiles.First(b => b.SourcePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase));

                        // A persistent temporary folder is created only for delta-type source
                        // files; its path goes into the descriptor (empty string otherwise) and it
                        // is deleted only after a Done result.
                        IPersistentTemporaryFolderProvider persistentTemporaryFolderProvider = SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath) ? ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp, string.Empty) : null;

                        // The descriptor treats a non-zero FullBackupReason as a full backup and
                        // passes the CBT flag only for CbtEnabled. In that case the
                        // CbtDatabaseFiles lookup cannot miss, because HandleCbtLogic leaves a
                        // file in CbtEnabled only after registering its database. Free-space
                        // checks are overridden either by the parameter or by the presence of the
                        // override file.
                        var descriptor = DataTransferDescriptor.GetBackupDescriptor(
                            backupFile.SourceFilePath,
                            backupFile.VssFilePath,
                            backupFile.TemporaryWorkingBackupFullPath,
                            backupFile.FullBackupReason != 0,
                            backupFile.FullBackupReason == FullBackupReason.VssFailed,
                            SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath),
                            backupFile.CbtStatus == BackupCbtStatus.CbtEnabled,
                            backupFile.OperationTimestamp,
                            backupFile.VersionTimestamp,
                            DateTime.MinValue,
                            backupFile.PreviousTimestamp ?? DateTime.MinValue,
                            RetentionDateTimeForDtRestore,
                            backupFile.Treatment,
                            persistentTemporaryFolderProvider?.FolderPath ?? string.Empty,
                            Password,
                            Paths.Combine(VmBackupFolder, FileAndFolderNames.VerificationDatabase),
                            BackupParameters.FreeSpaceOverride || FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)),
                            backupFile.CbtStatus == BackupCbtStatus.CbtEnabled ? CbtDatabaseFiles[backupFile.SourceFilePath] : string.Empty,
                            sourceFile.IsFileOnClusterSharedVolume,
                            wcfOptions: null,
                            pathTimestampProvider: ProviderFactory.PathTimestampProvider,
                            backupProvider: BackupProvider,
                            profileFolderProvider: ProviderFactory.ProfileFolderProvider,
                            logProvider: Logger
                        );

                        IDataTransferProvider dtProvider = ProviderFactory.GetDataTransferProviderInstance(descriptor);
                        // Progress arrives both through this event and through the polling loop
                        // below; both feed CommonDtProgressHandler.
                        dtProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;

                        dtProvider.ProcessFile(method);

                        BaseResult result;

                        // Each pass sleeps first, then forwards progress, reads the result and
                        // lets CheckAbortPauseThrottle act on the provider, so even a file that
                        // finishes at once takes at least one second.
                        do
                        {
                            Thread.Sleep(1000);

                            CommonDtProgressHandler(dtProvider.GetProgress());

                            result = dtProvider.GetResult();

                            CheckAbortPauseThrottle(dtProvider);
                        } while (result == BaseResult.InProgress);

                        dtProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                        switch (result)
                        {
                        case BaseResult.Done:
                            {
                                long originalSize;
                                long originalSizeCompressed;
                                long originalSizeCompressedEncrypted;
                                long originalSizeEncrypted;
                                long finalSize;
                                long finalSizeCompressed;
                                dtProvider.GetFileSizes(out originalSize, out originalSizeCompressed, out originalSizeCompressedEncrypted, out originalSizeEncrypted, out finalSize, out finalSizeCompressed);

                                // For a plaintext incremental file, DeltaSize and TransmittedSize
                                // are originalSize and FinalSize is finalSize; for a compressed
                                // full backup, DeltaSize is finalSize while FinalSize and
                                // TransmittedSize are finalSizeCompressed.
                                backupFile.DeltaSize = backupFile.FullBackupReason != 0 ? finalSize : originalSize;
                                backupFile.FinalSize = Treatment.IsPlaintext(backupFile.Treatment) ? finalSize : finalSizeCompressed;
                                backupFile.TransmittedSize = Treatment.IsPlaintext(backupFile.Treatment) ? backupFile.FullBackupReason != 0 ? finalSize : originalSize
                                    : backupFile.FullBackupReason != 0 ? finalSizeCompressed : originalSizeCompressed;

                                backupFile.Updated = true;

                                if (persistentTemporaryFolderProvider != null)
                                {
                                    // The temporary folder is removed only on success; after an
                                    // Error or Abort it is left in place.
                                    persistentTemporaryFolderProvider.Delete();
                                }
                            }

                            break;
                        case BaseResult.Error:
                            throw dtProvider.GetException();
                        case BaseResult.Abort:
                            throw new OperationCanceledException();
                        // Any result other than Done, Error or Abort also ends the method, with
                        // ArgumentOutOfRangeException.
                        default:
                            throw new ArgumentOutOfRangeException();
                        }
                    }
                    finally
                    {
                        Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), method), "Finished processing data transfer: " + backupFile.SourceFilePath);
                    }
                }
            }

            /// <summary>
            /// Forwards progress pushed by the provider; events with no progress object are
            /// ignored.
            /// </summary>
            private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
            {
                if (e.DataTransferProgress != null)
                {
                    CommonDtProgressHandler(e.DataTransferProgress);
                }
            }

            /// <summary>
            /// Maps the snapshot result: Success needs nothing; Warning records the snapshot's
            /// error message, or a generic one built from a code when none is given, sets the
            /// warning icon and lets the backup continue. Any other result throws
            /// ControllerException with BaseResult.Error.
            /// </summary>
            protected override void HandleVssResult()
            {
                string method = MethodBase.GetCurrentMethod().Name;
                Log(method, "Handling VSS issues...", null);

                switch (BackupParameters.SnapshotResult)
                {
                case SnapshotResult.Success:
                    // Nothing to do
                    break;

                case SnapshotResult.Warning:
                    AddErrorMessage(BackupParameters.SnapshotErrorMessage ?? ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_HYPERVBACKUPCONTROLLER_001")));
                    WarningIcon = true;
                    break;

                default:
                    throw new ControllerException(BaseResult.Error, BackupParameters.SnapshotErrorMessage ?? ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_HYPERVBACKUPCONTROLLER_002")));
                }

                Log(method, "Exiting method", null);
            }

            /// <summary>
            /// No Hyper-V specific work is done before the backup.
            /// </summary>
            protected override void PlatformSpecificPreBackupCalls()
            {
            }

            /// <summary>
            /// No Hyper-V specific release work is done.
            /// </summary>
            protected override void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
            {
            }

            /// <summary>
            /// Runs only when the job result is Done: it opens the CBT providers from the same
            /// tracking path as HandleCbtLogic and, if both exist and neither is faulted, deletes
            /// old change sets for the VM. Failures are only logged and never change returnResult.
            /// </summary>
            protected override void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
            {
                string method = MethodBase.GetCurrentMethod().Name;

                if (returnResult.JobResult == BaseResult.Done)
                {
                    ICbtChangesetProvider cbtChangesetProvider;
                    ICbtCoreProvider cbtCoreProvider;

                    try
                    {
                        string cbtTrackingPath = ProviderFactory.ProfileFolderProvider.CbtTrackingFolder;

                        if (!string.IsNullOrEmpty(ProviderFactory.ProfileFolderProvider.TempFolderOverride))
                        {
                            cbtTrackingPath = Paths.Combine(ProviderFactory.ProfileFolderProvider.TempFolderOverride, FileAndFolderNames.CbtTrackingFolder);
                            Log(method, $"Override CBT Tracking Path path set to {cbtTrackingPath}");
                        }

                        Log(method, "Getting CBT providers...", null);
                        ProviderFactory.GetCbtProviders(cbtTrackingPath, out cbtCoreProvider, out cbtChangesetProvider);
                        Log(method, "Done.", null);
                    }
                    catch (Exception ex)
                    {
                        Log(method, "GetCbtProviders", ex);
                        cbtChangesetProvider = null;
                        cbtCoreProvider = null;
                    }

                    if (cbtCoreProvider != null && cbtChangesetProvider != null)
                    {
                        if (!cbtCoreProvider.FaultedState && !cbtChangesetProvider.FaultedState)
                        {
                            try
                            {
                                cbtChangesetProvider.DeleteOldChangeSets(Job.VirtualMachineSystemId);
                            }
                            catch (Exception ex)
                            {
                                Log(method, "Cannot delete changesets", ex);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The base post-backup work runs first, and then the configuration XML stored in the
            /// backup set is edited.
            /// </summary>
            protected override void PostBackupOperations()
            {
                base.PostBackupOperations();

                UpdateXmlReferences();
            }

            /// <summary>
            /// Edits one backed-up config XML so skipped ISO images are no longer referenced:
            /// copies it to a temporary file using the treatment that matches the compression and
            /// encryption settings, edits it line by line, and copies it back over the backup file.
            /// </summary>
            private void GetAndUpdateXmlFileIsoFiles(string backupFile, List<BackupFile> skippedIsos)
            {
                string method = MethodBase.GetCurrentMethod().Name;

                Log(method, "Updating: " + backupFile);

                string tempPath = Paths.Combine(TemporaryFolderProvider.FolderPath, "tempXml_" + Guid.NewGuid() + ".xml");

                Treatment.TreatmentType treatment;

                // Treatment table: compression and encryption give VMBackupCompressedEncrypted,
                // compression only VMBackupCompressed, encryption only VMBackupEncrypted, and
                // neither VMBackupPlaintext.
                if (VirtualMachine.BackupSettings.UseCompression)
                {
                    treatment = VirtualMachine.BackupSettings.UseEncryption ? Treatment.TreatmentType.VMBackupCompressedEncrypted : Treatment.TreatmentType.VMBackupCompressed;
                }
                else
                {
                    treatment = VirtualMachine.BackupSettings.UseEncryption ? Treatment.TreatmentType.VMBackupEncrypted : Treatment.TreatmentType.VMBackupPlaintext;
                }

                IExpressTransferProvider expressTransferProvider = ProviderFactory.ExpressDataTransferProvider;
                expressTransferProvider.Copy(backupFile, tempPath, true, treatment, Password, null);

                string[] lines = File.ReadAllLines(tempPath);

                Log(method, "Updating ISOs");

                for (int i = 0; i < lines.Length; i++)
                {
                    foreach (var backupFile1 in skippedIsos)
                    {
                        // Every occurrence of each skipped ISO's source path is removed,
                        // case-insensitively; Regex.Escape makes the backslashes and dots in the
                        // path match literally.
                        lines[i] = Regex.Replace(lines[i], Regex.Escape(backupFile1.SourceFilePath), "", RegexOptions.IgnoreCase);
                    }

                    // Every ISO type tag in the file is set to NONE, not only the ones next to a
                    // removed path.
                    lines[i] = Regex.Replace(lines[i], "<type type=\"string\">ISO</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
                }

                Log(method, "Writing file");

                // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark.
                File.WriteAllLines(tempPath, lines, Encoding.Unicode);

                Thread.Sleep(200);

                // The same treatment and password are used for the copy back as for the copy out,
                // with the boolean argument set to false this time.
                expressTransferProvider.Copy(tempPath, backupFile, false, treatment, Password, null);

                Log(method, "Exiting method");
            }

            /// <summary>
            /// Same copy-out, edit and copy-back cycle as GetAndUpdateXmlFileIsoFiles, applied to
            /// excluded disks. For each excluded disk path and each additional exclusion key, every
            /// matching line has the path blanked, and VHD and VHDX type tags become NONE on that
            /// line and on up to two following lines.
            /// </summary>
            private void GetAndUpdateXmlFileExclusions(string backupFile)
            {
                string method = MethodBase.GetCurrentMethod().Name;

                Log(method, "Updating: " + backupFile);

                string tempPath = Paths.Combine(TemporaryFolderProvider.FolderPath, "tempXml_" + Guid.NewGuid() + ".xml");

                Treatment.TreatmentType treatment;

                if (VirtualMachine.BackupSettings.UseCompression)
                {
                    treatment = VirtualMachine.BackupSettings.UseEncryption ? Treatment.TreatmentType.VMBackupCompressedEncrypted : Treatment.TreatmentType.VMBackupCompressed;
                }
                else
                {
                    treatment = VirtualMachine.BackupSettings.UseEncryption ? Treatment.TreatmentType.VMBackupEncrypted : Treatment.TreatmentType.VMBackupPlaintext;
                }

                IExpressTransferProvider expressTransferProvider = ProviderFactory.ExpressDataTransferProvider;
                expressTransferProvider.Copy(backupFile, tempPath, true, treatment, Password, null);

                string[] lines = File.ReadAllLines(tempPath);

                Log(method, "Updating exclusions");

                foreach (var exclusion in VirtualMachine.BackupSettings.ExcludedVirtualDiskList)
                {
                    Log(method, "Processing " + exclusion);

                    // Empty entries are skipped; IndexOf with an empty string returns 0 and would
                    // match every line.
                    if (!string.IsNullOrEmpty(exclusion))
                    {
                        for (int i = 0; i < lines.Length; i++)
                        {
                            if (lines[i].IndexOf(exclusion, StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                lines[i] = Regex.Replace(lines[i], Regex.Escape(exclusion), "", RegexOptions.IgnoreCase);

                                int counter = i;
                                do
                                {
                                    lines[counter] = Regex.Replace(lines[counter], "<type type=\"string\">VHD</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
                                    lines[counter] = Regex.Replace(lines[counter], "<type type=\"string\">VHDX</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
                                    counter += 1;
                                }
                                while (counter < (i + 3) && lines[counter].IndexOf("<drive", StringComparison.OrdinalIgnoreCase) == -1);
                            }
                        }
                    }
                }
                Log(method, "Updating additional exclusions");

                // Additional exclusions are matched here on the pair's Key, and unlike the list
                // above they have no empty-string check.
                foreach (var pair in BackupParameters.AdditionalExclusions)
                {
                    Log(method, "Processing " + pair.Key);

                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (lines[i].IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            lines[i] = Regex.Replace(lines[i], Regex.Escape(pair.Key), "", RegexOptions.IgnoreCase);
                            int counter = i;
                            do
                            {
                                lines[counter] = Regex.Replace(lines[counter], "<type type=\"string\">VHD</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
                                lines[counter] = Regex.Replace(lines[counter], "<type type=\"string\">VHDX</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
                                counter += 1;
                            }
                            while (counter < (i + 3) && lines[counter].IndexOf("<drive", StringComparison.OrdinalIgnoreCase) == -1);
                        }
                    }
                }

                Log(method, "Writing file");

                // Written as UTF-16 with a byte-order mark, the same as in
                // GetAndUpdateXmlFileIsoFiles.
                File.WriteAllLines(tempPath, lines, Encoding.Unicode);

                Thread.Sleep(200);

                expressTransferProvider.Copy(tempPath, backupFile, false, treatment, Password, null);

                Log(method, "Exiting method");
            }

            /// <summary>
            /// Collects the ISO files to drop, finds the main config as the file whose source path
            /// ends in "&lt;VirtualMachineSystemId&gt;.xml", builds its versioned backup file name
            /// and applies the ISO and exclusion edits to it. If no main file is found, no XML is
            /// edited at all.
            /// </summary>
            private void UpdateXmlReferences()
            {
                string method = MethodBase.GetCurrentMethod().Name;
                Log(method, "Update ISO references...");

                List<BackupFile> skippedIsos = new List<BackupFile>();

                foreach (var file in NewBackupHistoryEntry.Files)
                {
                    Log(method, "Checking if file is an excluded ISO: " + file.SourceFilePath);

                    if (SourceFileTypes.IsIsoFile(file.SourceFilePath))
                    {
                        // An ISO is kept only when BackupIsos is on and the source file still
                        // exists; otherwise its references are removed from the main XML.
                        if (!VirtualMachine.BackupSettings.BackupIsos || !FileOp.Exists(file.SourceFilePath))
                        {
                            Log(method, "Adding to skipped Isos");
                            skippedIsos.Add(file);
                        }
                    }
                }

                var mainFile = NewBackupHistoryEntry.Files.FirstOrDefault(file => file.SourceFilePath.EndsWith(Job.VirtualMachineSystemId + ".xml", StringComparison.OrdinalIgnoreCase));

                if (mainFile == null)
                {
                    Log(method, "CANNOT CALCULATE MAIN XML FILE");
                    return;
                }

                // The stored name is the working path plus the timestamp extension for
                // VersionTimestamp, then the delta-data or the standard extension depending on the
                // source file type.
                string mainFileName = mainFile.TemporaryWorkingBackupFullPath + ProviderFactory.PathTimestampProvider.GetDateTimeExtension(mainFile.VersionTimestamp);

                mainFileName = SourceFileTypes.IsFileDeltaType(mainFile.SourceFilePath) ? BackupFileTypes.Delta_DataFile(mainFileName) : BackupFileTypes.StandardExtension(mainFileName);

                Log(method, "Calculated main xml file as: " + mainFile.TemporaryWorkingBackupFullPath);

                if (skippedIsos.Count > 0)
                {
                    Log(method, "Skipped isos not zero");
                    GetAndUpdateXmlFileIsoFiles(mainFileName, skippedIsos);
                }

                // Exclusion edits run only when ExcludedVirtualDiskList is non-empty; additional
                // exclusions alone do not trigger them.
                if (VirtualMachine.BackupSettings.ExcludedVirtualDiskList.Count > 0)
                {
                    Log(method, "Exclusions not zero - look for any Autorecovery snapshot XML files");

                    // Only the first config-type file other than the main XML is taken as the
                    // autorecovery snapshot file and gets the same exclusion edits.
                    var arFile = NewBackupHistoryEntry.Files.FirstOrDefault(file => SourceFileTypes.IsConfigFile(file.SourceFilePath) && !file.SourceFilePath.EndsWith(Job.VirtualMachineSystemId + ".xml", StringComparison.OrdinalIgnoreCase));

                    GetAndUpdateXmlFileExclusions(mainFileName);

                    if (arFile != null)
                    {
                        Log(method, "Calculated autorecovery backup snapshot xml file as: " + arFile.TemporaryWorkingBackupFullPath);
                        var arFileName = arFile.TemporaryWorkingBackupFullPath + ProviderFactory.PathTimestampProvider.GetDateTimeExtension(arFile.VersionTimestamp);

                        arFileName = SourceFileTypes.IsFileDeltaType(arFile.SourceFilePath) ? BackupFileTypes.Delta_DataFile(arFileName) : BackupFileTypes.StandardExtension(arFileName);

                        GetAndUpdateXmlFileExclusions(arFileName);
                    }
                }

                Log(method, "Exiting method");
            }

            #endregion Pre Post Operations
        }
    }
}
