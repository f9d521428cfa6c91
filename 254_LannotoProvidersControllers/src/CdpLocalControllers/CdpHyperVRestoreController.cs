/*
 * Restores a Hyper-V virtual machine from a deduplicated store into local restore folders, in
 * three phases: pre-restore checks, data transfer and post-restore work. The pre-restore phase
 * validates version and paths, builds the shared Hyper-V helper and the VSS restore provider, and
 * checks free space. The main phase orders the file list, maps each backup file to a destination
 * and streams all targets through one PrimaryRestore call. Every phase branches on the host OS
 * recorded in backup history: Windows Server 2016 and Windows client use restoreMappings2016, and
 * other hosts use substitutions, an autorecover snapshot GUID and VSS metadata. The phases share
 * state only through this class's fields, so the pre-restore phase must run before the others.
 */
namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    using System;
    using Lannoto.Providers.Deduplication.Utils;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Base.Utilities;
    using Lannoto.Base.Utilities.SourceFileTypes;
    using Lannoto.Common.Castle;
    using Lannoto.Common.Utils;
    using Lannoto.Constants;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.VSS;
    using Lannoto.Providers.Controllers.Common.Operations;
    using Lannoto.Providers.Controllers.Helpers;
    using Lannoto.Providers.Deduplication.Contracts;
    using Lannoto.Providers.Deduplication.Operations;
    using Lannoto.Providers.Deduplication.Stores.Contexts;
    using Lannoto.Providers.HyperV.Utilities;
    using Lannoto.Resources.Strings;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.OptionSupport;
    using Lannoto.Vmb.SharedContracts.Data;
    using Lannoto.Vmb.SharedContracts.Data.HostManagement;
    using Lannoto.Vmb.SharedContracts.Data.Jobs;
    using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;

    public class CdpHyperVRestoreController : CdpBaseRestoreController
    {
        private const bool skipCorrupted = true;
        /// <summary>
        /// Set only for hosts other than Server 2016 and Windows client, and passed to GetDestFile;
        /// on those two hosts it stays null.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Filled as an out value with defaultGuid and read again only by PostRestoreMethods, in
        /// the same branch for hosts other than Server 2016 and Windows client.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// Made once per controller as an upper-case GUID string. It is used for the VSS provider,
        /// GetDestFile and PostRestoreMethods, and is written to the retrospective as the restored
        /// VM id.
        /// </summary>
        private readonly string newGuid;

        /// <summary>
        /// The same instance goes to every GetDestFile call and then to PostRestoreMethods, so
        /// whatever the helper records here carries from the main phase into the post phase.
        /// </summary>
        private readonly SortedList<string, string> substitutions;
        /// <summary>
        /// Shared between GetDestFile2016 in the main phase and PostRestoreOperations2016
        /// afterward, in the same way as substitutions.
        /// </summary>
        private readonly SortedList<string, string> restoreMappings2016;

        /// <summary>
        /// Handed to RestoreVm and afterward treated as the files written: logged on success,
        /// deleted on failure, and passed to PostRestoreMethods.
        /// </summary>
        private readonly List<string> restoredFileList;
        private HyperVSharedRestoreOperations sharedRestoreOperations;
        private IVssRestoreProvider vssRestoreProvider;

        /// <summary>
        /// Only the GUID and empty collections are created here; the helper and VSS provider depend
        /// on restore parameters and are built in the pre-restore phase.
        /// </summary>
        public CdpHyperVRestoreController(Job job, IProviderFactory providerFactory, Lannoto.Contracts.Interfaces.DriveSharing.IDriveSharing driveSharing, ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, logProvider)
        {
            newGuid = Guid.NewGuid().ToString().ToUpper();
            substitutions = new SortedList<string, string>();
            restoreMappings2016 = new SortedList<string, string>();
            restoredFileList = new List<string>();
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // If the OS query throws, the value stays Unknown and the version check still runs
            // with it instead of stopping the restore.
            var operatingSystem = HostOperatingSystemType.Unknown;
            try
            {
                operatingSystem = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }

            RestoreProvider.CheckVersionCompatibility(operatingSystem, BackupHistoryEntry);

            sharedRestoreOperations = new HyperVSharedRestoreOperations(Job.VirtualMachineSystemId, ProviderFactory.HyperVConfigParser, ProviderFactory.VhdUtilities, ProviderFactory.ProfileFolderProvider, Logger);

            // Compared before either path is rewritten, because CheckRestoreLocation can return a
            // new path. When both start equal, the VHD path reuses the already checked main path,
            // so the two stay identical.
            var pathsWereIdentical = RestoreParameters.MainRestorePath.Equals(RestoreParameters.VhdRestorePath, StringComparison.OrdinalIgnoreCase);

            RestoreParameters.MainRestorePath = RestoreProvider.CheckRestoreLocation(RestoreParameters.MainRestorePath, RestoreParameters.NewRestoreVmName);
            RestoreParameters.VhdRestorePath = pathsWereIdentical ? RestoreParameters.MainRestorePath : RestoreProvider.CheckRestoreLocation(RestoreParameters.VhdRestorePath, RestoreParameters.NewRestoreVmName);

            // The original source paths are checked against both final restore paths.
            var originalFilePaths = RestoreFileList.Select(backupFile => backupFile.SourceFilePath).ToList();
            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(originalFilePaths, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath);

            var vssLogPath = ProviderFactory.GetVssLogPath("RESTORE");
            Log(MethodBase.GetCurrentMethod().Name, "Vss log file to use = " + vssLogPath);

            // Created before the free space checks so that it is set even when they are skipped;
            // PostRestoreMethods needs it later.
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, RestoreParameters.MainRestorePath, vssLogPath, Logger);

            // The override only skips the free space check; every field the later phases need has
            // already been assigned above.
            if (RestoreParameters.FreeSpaceOverride)
            {
                return;
            }

            // An override marker file under the profile override folder also turns the check off.
            if (!FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                // Check for free space
                long totalBytes = 0;
                // Only files not marked Excluded count: with sizes of 10 GB and 40 GB plus an
                // excluded 5 GB file, totalBytes is 50 GB.
                foreach (var file in RestoreFileList.Where(file => !file.Excluded))
                {
                    totalBytes += file.OriginalSize;
                }

                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath, totalBytes);
            }
        }

        protected override void MainRestoreOperations()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            Exception ex;
            Log(methodName, "Main restore operations...");

            // Hosts other than Server 2016 and Windows client need the autorecover snapshot
            // default GUID. An error returned through the out parameter is wrapped as _001 and
            // stops the restore before any data moves.
            if (BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016 &&
                BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.WindowsClient)
            {
                defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(BackupHistoryEntry.GuestOsRestoreExtraInfo, Job.VirtualMachineSystemId, RestoreParameters.MainRestorePath, out vssMetadata, out ex);

                if (ex != null)
                {
                    throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", ex);
                }
            }

            CheckControllerAbort();

            // Becomes true only after the transfer and retrospective updates finish, so any
            // exception or abort leaves it false and the finally block deletes what was written.
            var successRestore = false;
            try
            {
                Log(methodName, "Starting to process file list...");

                // Progress is reset here; Total is rebuilt from file capacities in the loop below.
                ProgressObject.CurrentSubOperationCode = ProgressComponentCodes.RESTORING_DATA;
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = false;
                SetProgressObject(ProgressObject, false);

                // Config files come first, then all other files, keeping their relative order
                // within each group: [A, B(config), C] becomes [B, A, C]. Destinations are then
                // mapped in this order.
                var orderedList = RestoreFileList.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();
                orderedList.AddRange(RestoreFileList.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));

                RestoreFileList = orderedList;

                var restoreDescriptor = new RestoreDescriptor(RestoreParameters.VersionTime, CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, SblEncKey.ToDedup(), Logger);

                var targetList = new List<TargetDescriptor>();

                if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 ||
                    BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsClient)
                {
                    // On these hosts between one and three matching VM files are required; a count
                    // of 0 or 4 fails with _004 and the count appended after the separator.
                    var vhdxFilesCount = RestoreFileList.Count(x => SourceFileTypes.IsHyperV2016OrLaterVmFile(x.PlatformFilePath));
                    if (vhdxFilesCount < 1 || vhdxFilesCount > 3)
                    {
                        throw new Exception($"ALTERR_HYPERVRESTORECONTROLLER_004|^|{vhdxFilesCount}");
                    }
                }

                List<string> createdFiles;
                var operation = new PrimaryRestore
                {
                    Progress = ProgressObject
                };

                // The handler is removed in the inner finally, so progress from this operation
                // stops reaching the controller once the transfer ends or fails.
                operation.ProgressEvent += OnProgressEvent;
                try
                {
                    foreach (var restoreFile in RestoreFileList)
                    {
                        // Checked per file, so an abort stops mapping before the transfer starts.
                        CheckControllerAbort();

                        string destFile;
                        if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 ||
                            BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsClient)
                        {
                            // The 2016 mapping uses both source and platform paths; the other
                            // branch passes the source path twice together with both GUIDs.
                            destFile = sharedRestoreOperations.GetDestFile2016(RestoreParameters, restoreMappings2016, restoreFile.SourceFilePath, restoreFile.PlatformFilePath);
                        }
                        else
                        {
                            destFile = sharedRestoreOperations.GetDestFile(RestoreParameters, substitutions, restoreFile.SourceFilePath, restoreFile.SourceFilePath, newGuid, defaultGuid);
                        }

                        if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 ||
                            BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsClient)
                        {
                            // On these hosts disk files are keyed by source path and written
                            // through a stream built from final size, block size, sector size and
                            // VHD identifier; other files are keyed by platform path.
                            if (SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                            {
                                var sectorSize = restoreFile.VHDSectorSize;
                                targetList.Add(new TargetDescriptor(restoreFile.SourceFilePath, destFile, restoreFile.FinalSize, path => SharedRestoreOperations2016.Get2016Stream(path, restoreFile.FinalSize, restoreFile.VHDBlockSize, sectorSize, Logger, restoreFile.VHDIdentifier)));
                            }
                            else
                            {
                                targetList.Add(new TargetDescriptor(restoreFile.PlatformFilePath, destFile, restoreFile.FinalSize));
                            }
                        }
                        else
                        {
                            targetList.Add(new TargetDescriptor(restoreFile.PlatformFilePath, destFile, restoreFile.FinalSize));
                        }
                        
                        // Progress Total sums OriginalDiskCapacity, not FinalSize, so it follows
                        // disk capacity rather than the bytes stored.
                        ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                    }

                    // Captured before the transfer, so the retrospective lists every planned
                    // destination, independent of what RestoreVm adds to restoredFileList.
                    createdFiles = targetList.Select(x => x.DestinationPath).ToList();

                    // Abort is allowed only while data moves; it is turned off again once the
                    // transfer returns.
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = false;
                    SetProgressObject(ProgressObject, false);

                    // Sandbox restores pass no callback, so corrupted blocks up to the limit add
                    // no corruption warning there.
                    var restoreContext = new RestoreContext(RestoreControllerOptions.MaximumCorruptedBlocks, RestoreParameters.SandboxRestore ? null : new Action(AddCorruptionWarning));

                    // ControlEvents forwards its state changes to DataTransferProgressEvent and is
                    // disposed after the transfer, even when it throws.
                    using (var controlEvents = new ControlEvents(this, Logger))
                    {
                        controlEvents.StateChange += DataTransferProgressEvent;

                        var restoreDesc = new RestoreOperationDescriptor(
                            JobId,
                            Job.StoreAuthToken,
                            Job.OperationTimeUtc,
                            Entity,
                            RestoreParameters.VersionTime,
                            true,
                            RestorePreloadedConfig.StoreServiceDetails.Address);


                        EntitySessionOperationDescriptor entitySessionDescriptor =
                            new EntitySessionOperationDescriptor(
                                JobId,
                                Job.StoreAuthToken,
                                Job.OperationTimeUtc,
                                SblBackupLocation,
                                SblRealmId,
                                Entity,
                                "VMB9",
                                SessionType.Restore,
                                SblEncKey,
                                false,
                                true,
                                RestorePreloadedConfig.StoreServiceDetails.Address);

                        // The entity session is opened before the store restore session, and both
                        // are disposed in reverse order when RestoreVm returns or throws.
                        using (inception.StartEntitySession(entitySessionDescriptor, cancellationTokenSource.Token))
                        using (var storeRestoreSession = inception.CreateStoreRestoreSession(restoreDesc))
                        {
                            operation.RestoreVm(
                                ConcurrencyOptionsResolver.Resolve(SessionType.Restore, SblBackupLocation),
                                TubeControllerOptions,
                                restoreDescriptor,
                                targetList.ToArray(),
                                restoredFileList,
                                controlEvents,
                                storeRestoreSession.Component,
                                SblBackupLocation,
                                RestoreParameters.SandboxRestore,
                                false,
                                restoreContext,
                                restoreSessionStarted: false);
                        }
                    }
                }
                finally
                {
                    operation.ProgressEvent -= OnProgressEvent;
                }

                // The marquee is shown because the remaining work reports no measurable progress;
                // the lines below record newGuid and the planned destinations in the
                // retrospective.
                ProgressObject.AllowAbort = false;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject, false);

                ((RestoreRetrospective) Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;
                ((RestoreRetrospective) Job.OperationRetrospective).RestoreDestinationFiles = createdFiles;
                successRestore = true;
            }
            finally
            {
                if (successRestore)
                {
                    Log(methodName, "RestoreDirectory Success");
                    foreach (var restoredFile in restoredFileList)
                    {
                        Log(methodName, "Copied File: " + restoredFile);
                    }
                }
                else
                {
                    // Each delete is attempted separately and its exception only logged, so one
                    // failure does not stop the others; the original exception still propagates.
                    Log(methodName, "Restore Failure, deleting Files");

                    foreach (var restoredFile in restoredFileList)
                    {
                        Log(methodName, "Deleting: " + restoredFile);
                        try
                        {
                            FileOp.SafeDelete(restoredFile);
                        }
                        catch (Exception e)
                        {
                            Log(methodName, "Exception when deleting file", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes each dedup progress snapshot straight to the controller's progress display.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress, false);
        }

        /// <summary>
        /// The base post-restore work runs first. The local newGuid hides the field, so the 2016
        /// branch stores the GUID returned by the import, while the other branch uses this.newGuid.
        /// </summary>
        protected override void PostRestoreOperations()
        {
            base.PostRestoreOperations();
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Post restore operations...");

            string newGuid;
            string destFolder;

            if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 ||
                BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.WindowsClient)
            {
                sharedRestoreOperations.PostRestoreOperations2016(ProviderFactory.GetHyperVRestoreImportProvider(Logger), restoreMappings2016, RestoreParameters, out destFolder, out newGuid);
                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;
            }
            else
            {
                Exception immediateException;
                Exception restoreWarningException;
                // Problems come back as two out exceptions instead of being thrown, so the post
                // phase does not abort on them.
                sharedRestoreOperations.PostRestoreMethods(this.newGuid, vssMetadata, RestoreParameters, restoredFileList, substitutions, vssRestoreProvider, out immediateException, out restoreWarningException);

                // An immediate exception is recorded as an error message.
                if (immediateException != null)
                {
                    AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, immediateException, Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Error, false));
                }

                if (restoreWarningException != null)
                {
                    // The message is built like an error, then lowered to a warning and the
                    // warning icon is set.
                    var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, restoreWarningException, Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Error, false);
                    // Put the severity back to warning
                    errorMessage.Severity = ErrorMessageSeverity.Warning;
                    WarningIcon = true;
                    AddErrorMessage(errorMessage);
                }
            }
        }
    }
}
