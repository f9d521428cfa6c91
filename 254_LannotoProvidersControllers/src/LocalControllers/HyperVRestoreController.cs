/*
 * Restores a Hyper-V virtual machine from a backup by overriding the base restore controller's
 * pre-restore, main restore and post-restore steps. The pre-restore step creates the shared
 * Hyper-V helper and the VSS restore provider, which the later steps use. The main step maps each
 * backed-up file to a destination, streams the data through PrimaryRestore, and fills a list of
 * restored files plus one of two mapping tables. The post step reads those tables to register the
 * VM. Backups from Windows 2016 or 2019 hosts go through a separate branch in all three steps,
 * built on restoreMappings2016 instead of GUID substitutions and VSS metadata.
 */
using System.Reflection;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.OperatingSystem;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.BackupSources;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Utilities;
using Lannoto.Providers.HyperV.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Data.GuestOsRestoreExtraInfo;
using Lannoto.Contracts.Interfaces.VSS;
using RenvaNor.Contracts.Data.CloudStorage;
using Lannoto.Providers.Deduplication.Contracts;
using MetadataVssWriter;
using Lannoto.Resources.Strings.CommonV2;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.LocalControllers
{
    public class HyperVRestoreController : BaseRestoreController
    {
        private const bool skipCorrupted = true;
        /// <summary>
        /// Set in MainRestoreOperations only for backups from hosts older than Windows 2016;
        /// GetDestFile uses it to rename files on that path.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Filled by reference from GetAutorecoverSnapshotDefaultGuid, then handed to
        /// PostRestoreMethods, so it is only populated for pre-2016 hosts.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// One upper-case GUID per controller instance. It is given to the VSS restore provider and
        /// GetDestFile, and recorded as the restored VM id. The 2016 branch of
        /// PostRestoreOperations overwrites that id.
        /// </summary>
        private readonly string newGuid;
        /// <summary>
        /// Shared between GetDestFile during main restore and PostRestoreMethods afterwards, so
        /// both must see the same instance.
        /// </summary>
        private readonly SortedList<string, string> substitutions;
        /// <summary>
        /// Shared between GetDestFile2016 and PostRestoreOperations2016 for hosts running Windows
        /// 2016 or 2019.
        /// </summary>
        private readonly SortedList<string, string> restoreMappings2016;
        /// <summary>
        /// Given to RestoreVm to collect written files. The finally block deletes these files on
        /// failure or logs them on success, and PostRestoreMethods receives the same list.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Created in PlatformSpecificPreRestoreOperations, so that method must run before the main
        /// and post steps use this field.
        /// </summary>
        private HyperVSharedRestoreOperations sharedRestoreOperations;
        private IVssRestoreProvider vssRestoreProvider;

        public HyperVRestoreController(Job job, IProviderFactory providerFactory, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider) :
            base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            newGuid = Guid.NewGuid().ToString().ToUpper();
            substitutions = new SortedList<string, string>();
            restoreMappings2016 = new SortedList<string, string>();
            restoredFileList = new List<string>();
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // If OS detection throws, the value stays Unknown and the compatibility check still
            // runs with it.
            var os = HostOperatingSystemType.Unknown;
            try
            {
                os = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", e);
            }

            RestoreProvider.CheckVersionCompatibility(os, BackupHistoryEntry);

            sharedRestoreOperations = new HyperVSharedRestoreOperations(Job.VirtualMachineSystemId, ProviderFactory.HyperVConfigParser, ProviderFactory.VhdUtilities, ProviderFactory.ProfileFolderProvider, Logger);

            // The comparison has to happen before either path is rewritten, because
            // CheckRestoreLocation returns a possibly different path. When both paths were equal,
            // the VHD path reuses the checked main path instead of being checked twice.
            var isMainRestorePathSameAsVhd = RestoreParameters.MainRestorePath.Equals(RestoreParameters.VhdRestorePath, StringComparison.OrdinalIgnoreCase);
            // Check and create the restore folders if they don't exist
            RestoreParameters.MainRestorePath = RestoreProvider.CheckRestoreLocation(RestoreParameters.MainRestorePath, RestoreParameters.NewRestoreVmName);
            RestoreParameters.VhdRestorePath = !isMainRestorePathSameAsVhd ? RestoreProvider.CheckRestoreLocation(RestoreParameters.VhdRestorePath, RestoreParameters.NewRestoreVmName) : RestoreParameters.MainRestorePath;

            // Check that the restore paths are not within original paths.
            var sourceFilePaths = RestoreFileList.Select(backupFile => backupFile.SourceFilePath).ToList();
            // Rejects restore paths that lie inside any original source location, using the
            // already-resolved main and VHD paths.
            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(sourceFilePaths, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath);

            // Create the VSS restore provider
            var vssLogPath = ProviderFactory.GetVssLogPath("RESTORE");
            Log(MethodBase.GetCurrentMethod().Name, "Vss log file to use = " + vssLogPath);
            // Created before the free-space check because CheckFreeSpace takes this provider as an
            // argument.
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, RestoreParameters.MainRestorePath, vssLogPath, Logger);

            // Check free space
            if (!RestoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                // Add up the total file size
                long totalFileSize = 0;
                // Excluded files do not count toward the required space. For example, with files
                // of 10 GB, 40 GB (excluded) and 5 GB, the total is 15 GB.
                foreach (var file in RestoreFileList.Where(file => !file.Excluded))
                {
                    totalFileSize += file.OriginalSize;
                }

                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath, totalFileSize);
            }
        }

        protected override void MainRestoreOperations()
        {
            // Passed by reference; a non-null value after the call signals failure, which is
            // rethrown below as a wrapped error.
            Exception e = null;
            // get the methodName
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Main restore operations...");

            // get the default guid of the job
            if (BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.Windows2016 && BackupHistoryEntry.HostOperatingSystem != HostOperatingSystemType.Windows2019)
            {
                defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
                    BackupHistoryEntry.GuestOsRestoreExtraInfo,
                    Job.VirtualMachineSystemId,
                    RestoreParameters.MainRestorePath,
                    ref vssMetadata,
                    ref e,
                    Logger);

                if (e != null)
                {
                    throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", e);
                }
            }

            // check for contorller abort
            CheckControllerAbort();

            // Set only once every step has finished; the finally block uses it to choose between
            // cleaning up files and logging them.
            var success = false;

            try
            {
                Log(methodName, "Starting to process file list...");

                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject);



                // Puts configuration files ahead of all other files, keeping their relative order.
                // For example, C1, D1, C2 becomes C1, C2, D1, so configuration files are mapped
                // and restored first.
                var sortedFileList = RestoreFileList.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();
                sortedFileList.AddRange(RestoreFileList.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));
                RestoreFileList = sortedFileList;

                var restoreDescriptor = new RestoreDescriptor(RestoreParameters.VersionTime, CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, EncKey, Logger);

                // set up the destination file pairs
                var destFilesPair = new List<TargetDescriptor>();

                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);

                //build a list of source files to restore and their destinations
                    var is2016HyperVFormat = BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.Windows2016 || BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.Windows2019;
                    if (is2016HyperVFormat)
                    {
                        // Between one and three 2016-format VM files must be present; otherwise
                        // the error code is thrown with the actual count appended after the
                        // separator.
                        var count = RestoreFileList.Count(x => SourceFileTypes.IsHyperV2016OrLaterVmFile(x.PlatformFilePath));
                        if (count < 1 || count > 3) // Min, normal, max
                        {
                            throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_004|^|" + count);
                        }
                    }
                foreach (var restoreFile in RestoreFileList)
                {
                    // check for controller abort
                    CheckControllerAbort();

                    string destFile;
                    if (is2016HyperVFormat)
                    {
                        // The 2016 mapping works from both the source path and the platform path
                        // and records entries in restoreMappings2016.
                        destFile = sharedRestoreOperations.GetDestFile2016(
                            RestoreParameters,
                            restoreMappings2016,
                            restoreFile.SourceFilePath,
                            restoreFile.PlatformFilePath);
                    }
                    else
                    {
                        // The source path is passed in both path positions here. Renaming uses
                        // newGuid and the defaultGuid found earlier, with substitutions shared for
                        // the post step.
                        destFile = sharedRestoreOperations.GetDestFile(
                            RestoreParameters,
                            substitutions,
                            restoreFile.SourceFilePath,
                            restoreFile.SourceFilePath,
                            newGuid,
                            defaultGuid);
                    }

                    // Disk files from 2016/2019 hosts are keyed by source path and given a stream
                    // factory built from the file's size, block size, sector size and identifier.
                    // All other files are keyed by platform path and use the default target.
                    if (is2016HyperVFormat && SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                    {
                        destFilesPair.Add(new TargetDescriptor(restoreFile.SourceFilePath, destFile, restoreFile.FinalSize, 
                            path => SharedRestoreOperations2016.Get2016Stream(path, restoreFile.FinalSize, restoreFile.VHDBlockSize, restoreFile.VHDSectorSize, ConfigurationProvider, Logger, restoreFile.VHDIdentifier)));
                    }
                    else
                    {
                        destFilesPair.Add(new TargetDescriptor(restoreFile.PlatformFilePath, destFile, restoreFile.FinalSize));
                    }
                }

                // Destination paths are captured before the restore so the retrospective can
                // record them afterwards.
                var destFiles = destFilesPair.Select(x => x.DestinationPath).ToList();
                var primaryRestore = new PrimaryRestore
                {
                    Progress = ProgressObject
                };
                primaryRestore.ProgressEvent += OnProgressEvent;
                ProgressObject.AllowAbort = true;
                SetProgressObject(ProgressObject);

                // In a sandbox restore, no corruption-warning callback is attached, so corrupted
                // blocks add no warnings there.
                var restoreContext = new RestoreContext(ConfigurationProvider.MaximumCorruptedBlocks, RestoreParameters.SandboxRestore ? null : AddCorruptionWarning);
                ControlEvents controlEvents = null;
                try
                {
                    // The state-change handler is attached just before RestoreVm and removed in
                    // the finally block, so it never outlives the restore even if the restore
                    // throws.
                    controlEvents = new ControlEvents(this, Logger);
                    controlEvents.StateChange += DataTransferProgressEvent;
                    // The second-to-last argument is the inverse of the 2016-format flag, so it
                    // differs between the two host branches.
                    primaryRestore.RestoreVm(RepoProvider, restoreDescriptor, destFilesPair.ToArray(), restoredFileList, controlEvents, RestoreParameters.SandboxRestore, false,
                        restoreContext, ProviderFactory.GetDataVerificationProvider(null, ConfigurationProvider, restoreDescriptor.SessionFolder, Logger), !is2016HyperVFormat, true);
                }
                finally
                {
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }

                ProgressObject.AllowAbort = false;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);

                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;
                ((RestoreRetrospective)Job.OperationRetrospective).RestoreDestinationFiles = destFiles;

                success = true;
            }
            finally
            {

                // On failure, every file recorded so far is deleted. Each delete error is logged
                // so the remaining files are still attempted, and the original exception keeps
                // propagating after cleanup.
                if (!success)
                {
                    Log(methodName, "Restore Failure, deleting Files");
                    foreach (var file in restoredFileList)
                    {
                        Log(methodName, "Deleting: " + file);
                        try
                        {
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception innerException)
                        {
                            Log(methodName, "Exception when deleting file", innerException);
                        }
                    }
                }
                else
                {
                    Log(methodName, "RestoreDirectory Success");
                    // output restored files to log
                    foreach (var file in restoredFileList)
                    {
                        Log(methodName, "Copied File: " + file);
                    }
                }

            }
        }

        /// <summary>
        /// Forwards progress reported by PrimaryRestore to the controller's progress display.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        protected override void PostRestoreOperations()
        {
            base.PostRestoreOperations();
            var methodName = MethodBase.GetCurrentMethod().Name;
            
            Log(methodName, "Post restore operations...");

            // For 2016/2019 backups, the VM is imported using restoreMappings2016, and the
            // imported VM id is recorded. The method then returns early, skipping the VSS
            // post-restore methods.
            if (BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.Windows2016 || BackupHistoryEntry.HostOperatingSystem == HostOperatingSystemType.Windows2019)
            {
                string path;
                string vmId;

                sharedRestoreOperations.PostRestoreOperations2016(ProviderFactory.GetHyperVRestoreImportProvider(Logger), restoreMappings2016, RestoreParameters, out path, out vmId);
                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = vmId;
                return;
            }

            Exception writerException;
            Exception fixupException;
            // Failures come back as out parameters rather than exceptions, so each one is reported
            // separately below.
            sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, RestoreParameters, restoredFileList, substitutions, vssRestoreProvider, out writerException, out fixupException);

            // A writer failure is reported at error severity.
            if (writerException != null)
            {
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, writerException, Job.ID, ErrorMessageOperationType.ENVIRONMENT, ErrorMessageSeverity.ERROR));
            }

            // A fixup failure is built like an error but downgraded to a warning, and it also sets
            // the warning icon.
            if (fixupException != null)
            {
                var message = ErrorMessageHandler.BuildFromException(DateTime.Now, fixupException, Job.ID, ErrorMessageOperationType.ENVIRONMENT, ErrorMessageSeverity.ERROR);
                message.Severity = ErrorMessageSeverity.WARNING;
                WarningIcon = true;
                AddErrorMessage(message);
            }
        }
    }
}
