/*
 * Restores a Hyper-V virtual machine from an offsite backup in three stages that share this
 * controller's fields. PlatformSpecificCalls resolves the restore paths, checks compatibility and
 * free space, and creates the restore, VSS and shared-operation helpers. RestoreFiles streams
 * every source file from the mapping database to a destination path and records each written path.
 * PostOffsiteRestoreOperations hands the recorded paths and mappings to the shared operations to
 * finish the machine. The later stages depend on helpers assigned in PlatformSpecificCalls, and
 * Windows Server 2016 backups take a separate branch at every stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.OperationParameters.RemoteOperations;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Controllers.Remoting;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.ProfileManagement;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Buses.Pipe.SharedInterfaces;
using Lannoto.Providers.ControllersV5;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV7.OffsiteControllers
{
    public class TestHyperVAzureRestoreController : TestBaseAzureRestoreController
    {
        #region Private member vars
        /// <summary>
        /// Config files first, then every other file, in their original order; in the shown code it
        /// only feeds the progress file count.
        /// </summary>
        private List<BackupFile> sortedFileList;
        /// <summary>
        /// Set only for backups whose host is not Windows Server 2016, then passed to GetDestFile
        /// for every file.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Reset to empty during platform setup, filled through the out parameter of
        /// GetAutorecoverSnapshotDefaultGuid for non-2016 backups, and handed to
        /// PostRestoreMethods.
        /// </summary>
        private string vssMetadata;

        //HyperV restore specific details
        private readonly string newGuid;
        /// <summary>
        /// The same instance goes to GetDestFile for each non-2016 file and then to
        /// PostRestoreMethods, so both calls work on one shared collection.
        /// </summary>
        private readonly SortedList<string, string> substitutions;
        /// <summary>
        /// Destination paths written so far. On failure each one is deleted; on success they are
        /// logged and passed to PostRestoreMethods.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Used only for Windows Server 2016 backups, where the same instance goes to
        /// GetDestFile2016 for each file and then to PostRestoreOperations2016.
        /// </summary>
        private readonly SortedList<string, string> restoreMappings2016;
        /// <summary>
        /// Created in PlatformSpecificCalls, so RestoreFiles and PostOffsiteRestoreOperations need
        /// that method to have run first.
        /// </summary>
        private SharedRestoreOperations sharedRestoreOperations;
        /// <summary>
        /// Built from newGuid and the resolved MainRestorePath. It is used for the free-space check
        /// and later by PostRestoreMethods.
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;
        #endregion

        #region protected member vars

        /// <summary>
        /// Created from the VM backup folder and RestoreFromLocation; it checks OS compatibility,
        /// restore locations and free space.
        /// </summary>
        protected IRestoreProvider RestoreProvider;

        #endregion protected member vars
        #region Public Methods
        /// <summary>
        /// Generates one GUID per controller instance, and every stage that needs it reuses that
        /// same value.
        /// </summary>
        public TestHyperVAzureRestoreController(Job job,
            IProviderFactory providerFactory,
            ILogProvider logProvider,
            bool remote,
            string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            // Default GUID formatting in upper case, 36 characters with hyphens, for example
            // 0F8FAD5B-D9CB-469F-A165-70867728950E.
            newGuid = Guid.NewGuid().ToString().ToUpper();
            substitutions = new SortedList<string, string>();
            restoredFileList = new List<string>();
            restoreMappings2016 = new SortedList<string, string>();
        }
        #endregion

        #region overridden methods

        protected override void PlatformSpecificCalls()
        {
            sharedRestoreOperations = new SharedRestoreOperations(Job, ProviderFactory, Logger);

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting Platform Specific Calls");
            RestoreProvider = ProviderFactory.GetIRestoreProvider(VmBackupFolder, ((RestoreParameters)OffsiteRestoreParameters).RestoreFromLocation, Logger, TemporaryFolderProvider.FolderPath);
            Logger.Trace(this, MethodBase.GetCurrentMethod(),
                "RestoreProvider retrieved. VmBackupFolder: " + VmBackupFolder + ", RestoreFromLocation: " + ((RestoreParameters)OffsiteRestoreParameters).RestoreFromLocation + " ");

            // If the agent's OS cannot be read, the restore host stays Unknown and the
            // compatibility check below still runs with that value.
            var jobBackupHostOperatingSystem = RestoreData.BackupHistory.HostOperatingSystem;
            var jobRestorHostOperatingSystem = HostOperatingSystemType.Unknown;
            try
            {
                jobRestorHostOperatingSystem = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }

            RestoreProvider.CheckVersionCompatibility(jobRestorHostOperatingSystem, jobBackupHostOperatingSystem);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Version Compatibility checked");

            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"MainRestorePath: {((RestoreParameters)OffsiteRestoreParameters).MainRestorePath}");
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"VhdRestorePath: {((RestoreParameters)OffsiteRestoreParameters).VhdRestorePath}");
            // Compared before MainRestorePath is rewritten, so this reflects what the caller
            // supplied; for example, "D:\VMs" and "d:\vms" match.
            var isPathsMatch = ((RestoreParameters)OffsiteRestoreParameters).MainRestorePath
                .Equals(((RestoreParameters)OffsiteRestoreParameters).VhdRestorePath, StringComparison.OrdinalIgnoreCase);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Path {(isPathsMatch ? "matches" : "does not match")}");
            ((RestoreParameters)OffsiteRestoreParameters).MainRestorePath = RestoreProvider
                .CheckRestoreLocation(((RestoreParameters)OffsiteRestoreParameters).MainRestorePath, ((RestoreParameters)OffsiteRestoreParameters).NewRestoreVmName);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"MainRestorePath set to: {((RestoreParameters)OffsiteRestoreParameters).MainRestorePath}");

            ((RestoreParameters)OffsiteRestoreParameters).VhdRestorePath = isPathsMatch
                ? ((RestoreParameters)OffsiteRestoreParameters).MainRestorePath
                : RestoreProvider.CheckRestoreLocation(((RestoreParameters)OffsiteRestoreParameters).VhdRestorePath, ((RestoreParameters)OffsiteRestoreParameters).NewRestoreVmName);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"VhdRestorePath set to: {((RestoreParameters)OffsiteRestoreParameters).VhdRestorePath}");

            // Cleared here so a non-2016 run starts from empty before RestoreFiles fills it. A
            // 2016 run never uses it.
            vssMetadata = "";
            
            var restorePaths = RestoreData.RestoreFileList.Select(restoreFile => restoreFile.SourceFilePath).ToList();
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"{restorePaths.Count} restore source paths found");

            // Runs after both paths are resolved, so it tests the final destinations against the
            // original source paths.
            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(restorePaths,
                                                                             ((RestoreParameters)OffsiteRestoreParameters).MainRestorePath,
                                                                             ((RestoreParameters)OffsiteRestoreParameters).VhdRestorePath);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Restore Location Child of Original Restore Location Completed");

            var vssLogPath = ProviderFactory.GetVssLogPath("OFFRESTORE");
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Vss log file to use = " + vssLogPath);

            // Must come after MainRestorePath is resolved, because the provider is bound to that
            // folder.
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, ((RestoreParameters)OffsiteRestoreParameters).MainRestorePath, vssLogPath, Logger);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "VSS Restore Provider Retrieved");

            // The free-space check is skipped when the job sets FreeSpaceOverride or when the
            // override marker file exists under OverrideFolderParent.
            if (!((RestoreParameters)OffsiteRestoreParameters).FreeSpaceOverride
                && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent,
                                                FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "FreeSpaceOverride is false. Calculating Sum Original Size");
                // Only files that are not excluded count. For example, files of 10 GB and 2 GB
                // plus an excluded 5 GB file give 12 GB.
                var restoreFileListSum = RestoreData.RestoreFileList.Where(file => !file.Excluded).Sum(file => file.OriginalSize);
                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, ((RestoreParameters)OffsiteRestoreParameters).MainRestorePath,
                                                ((RestoreParameters)OffsiteRestoreParameters).VhdRestorePath, restoreFileListSum);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Check Free Space completed");
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Platform Specific Completed");
        }

        /// <summary>
        /// Writes each source file from the mapping database to its destination. Any exception
        /// deletes the files recorded so far before it propagates.
        /// </summary>
        protected override void RestoreFiles()
        {
            Exception ex;
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Entered RestoreFiles...");

            // Non-2016 backups need the default snapshot GUID and VSS metadata before any
            // destination path can be worked out. An error comes back through the out parameter
            // and is rethrown wrapped with an error code.
            if (RestoreData.BackupHistory.HostOperatingSystem != HostOperatingSystemType.WindowsServer2016)
            {
                defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(RestoreData.BackupHistory.GuestOsRestoreExtraInfo,
                                                                                                    Job.VirtualMachineSystemId,
                                                                                                    ((RestoreParameters)OffsiteRestoreParameters).MainRestorePath,
                                                                                                    out vssMetadata, out ex,
                                                                                                    Logger);
                if (ex != null)
                {
                    throw new Exception("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002", ex);
                }
            }
            // Lets an abort take effect before the mapping database is opened or any file is
            // written.
            CheckControllerAbort();
            bool success = false;
            try
            {
                Log(methodName, "Starting to process file list...");
                sortedFileList = RestoreData.RestoreFileList.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();
                sortedFileList.AddRange(RestoreData.RestoreFileList.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));

                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                // Zeroed while the file count is published, then replaced below by the total size
                // of the source files.
                ProgressObject.Total = 0;
                ProgressObject.FileTotal = sortedFileList.Count;
                SetProgressObject(ProgressObject, false);

                OpenMappingDbManager();
                // Waits with no timeout for the full source file list from the mapping database.
                var sourceFiles = MappingDbManager.InvokeAndWait(x => x.GetSourceFiles().ToArray(), Deadline.Infinite);
                ProgressObject.Total = sourceFiles.Sum(sourceFile => sourceFile.Size);

                ProgressObject.ShowMarquee = false;
                ProgressObject.AllowAbort = true;
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                SetProgressObject(ProgressObject, false);

                if (RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
                {
                    // A 2016 restore needs one or two files matching the Hyper-V 2016 VM file
                    // type. Zero or three matches throws, with the count appended after the "|^|"
                    // separator.
                    var vhdxFileCount = RestoreData.RestoreFileList.Count(x => SourceFileTypes.IsHyperV2016VmFile(x.PlatformFilePath));
                    if (vhdxFileCount < 1 || vhdxFileCount > 2)
                        throw new Exception($"ALTERR_HYPERVOFFSITERESTORECONTROLLER_003|^|{vhdxFileCount}");
                }

                foreach (var sourceFile in sourceFiles)
                {
                    // First throws if no history entry has this filename. That exception passes
                    // through the finally block, which deletes the earlier outputs.
                    var backupFile = RestoreData.BackupHistory.Files.First(file => file.SourceFilePath == sourceFile.Filename);
                    string destPath;
                    if (RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
                    {
                        // The 2016 branch builds destinations through restoreMappings2016. Other
                        // hosts use the GUID substitution route, which takes SourceFilePath for
                        // both path arguments.
                        destPath = sharedRestoreOperations.GetDestFile2016(((RestoreParameters)OffsiteRestoreParameters), restoreMappings2016, backupFile.SourceFilePath, backupFile.PlatformFilePath);
                    }
                    else
                    {
                        destPath = sharedRestoreOperations.GetDestFile(((RestoreParameters)OffsiteRestoreParameters), substitutions, backupFile.SourceFilePath,
                                                                        backupFile.SourceFilePath, newGuid, defaultGuid);
                    }

                    // Disks from 2016 hosts are written through a stream built from the recorded
                    // block size, sector size and identifier. This branch neither creates a folder
                    // nor calls SetLength.
                    if (RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016
                        && SourceFileTypes.IsFileHyperVDisk(backupFile.SourceFilePath))
                    {
                        var vhdSectorSize = (VirtualDiskStream.VhdSectorSize)backupFile.VHDSectorSize;
                        using (var restoreOutputStream =
                            sharedRestoreOperations.Get2016Stream(destPath, backupFile.FinalSize, backupFile.VHDBlockSize, vhdSectorSize, backupFile.VHDIdentifier))
                        using (var restoreBufferedStream = new WriteBufferedZeroStream(restoreOutputStream, 4194304, Logger, false))
                        {
                            ProcessDiskStream(restoreBufferedStream, sourceFile);
                        }
                        // Recorded only after the streams are disposed, then the loop moves to the
                        // next source file.
                        restoredFileList.Add(destPath);
                        continue;
                    }

                    // Creates the destination folder when it is missing, because
                    // CompatibleFileStream opens the file directly.
                    string destFolderName = Path.GetDirectoryName(destPath);
                    if (!FolderOp.Exists(destFolderName))
                        FolderOp.Create(destFolderName);

                    // FileMode.Create replaces any existing file, and FileShare.None keeps other
                    // handles out while it is written.
                    using (var fileStream = new CompatibleFileStream(destPath,FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileOp.FileAttrib.Unbuffered, null))
                    using (var restoreBufferedStream = new WriteBufferedZeroStream(fileStream, 4194304, Logger, false))
                    {
                        // Sizes the file to its final length before any data is written to it.
                        restoreBufferedStream.SetLength(backupFile.FinalSize);
                        ProcessDiskStream(restoreBufferedStream, sourceFile);
                    }

                    restoredFileList.Add(destPath);
                }
                success = true;
            }
            finally
            {
                // The mapping database is stopped on every exit path, both before cleanup and
                // before the success log.
                StopMappingDbManager();

                if (!success)
                {
                    Log(methodName, "Restore Failure, deleting Files");
                    foreach (string restoredPath in restoredFileList)
                    {
                        Log(methodName, "Deleting: " + restoredPath);

                        // A failed delete is logged and swallowed, so the remaining files are
                        // still tried and the original exception keeps propagating.
                        try
                        {
                            FileOp.SafeDelete(restoredPath);
                        }
                        catch (Exception ex1)
                        {
                            Log(methodName, "Exception when deleting file", ex1);
                        }
                    }
                }
                else
                {
                    Log(methodName, "RestoreDirectory Success");
                    foreach (string restoredPath in restoredFileList)
                    {
                        Log(methodName, "Copied File: " + restoredPath);
                    }
                }
            }
        }

        /// <summary>
        /// Finishes the restored machine through the shared operations. Failures reported through
        /// out parameters become job messages instead of exceptions.
        /// </summary>
        protected override void PostOffsiteRestoreOperations()
        {
            Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Post offsite restore operations...");
            // Switches progress to an indeterminate marquee with abort disabled.
            ProgressObject.CurrentSubOperationCode = "COMPLETINGRESTORE";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject, false);
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Post restore operations...");

            // A 2016 restore is finished entirely by PostRestoreOperations2016. Its out values are
            // discarded, and the method returns before the non-2016 handling below.
            if (RestoreData.BackupHistory.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016)
            {
                string destFolder;
                string destFile;
                sharedRestoreOperations.PostRestoreOperations2016(restoreMappings2016, ((RestoreParameters)OffsiteRestoreParameters), out destFolder, out destFile);
                return;
            }

            Exception exception;
            Exception riskyOperationException;
            sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, ((RestoreParameters)OffsiteRestoreParameters), restoredFileList, substitutions,
                                                        vssRestoreProvider, out exception, out riskyOperationException);
            if (exception != null)
            {
                // A general post-restore failure is recorded as a warning message, and the restore
                // is not failed.
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, exception, Job.ID, ErrorMessageOperationType.Restore,
                                                                        ErrorMessageSeverity.Warning, false));
            }

            if (riskyOperationException != null)
            {
                var warning = ErrorMessageHandler.BuildFromException(DateTime.Now, riskyOperationException, Job.ID, ErrorMessageOperationType.Restore,
                                                                            ErrorMessageSeverity.Warning, false);
                // Built as a warning but downgraded to Informational. WarningIcon is still set, so
                // the job shows a warning icon.
                warning.Severity = ErrorMessageSeverity.Informational;
                WarningIcon = true;
                AddErrorMessage(warning);
            }
        }
        #endregion overridden methods
    }
}
