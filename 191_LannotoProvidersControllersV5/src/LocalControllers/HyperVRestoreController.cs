/*
 * Restores a virtual machine's backed-up files into a chosen location under a newly generated
 * machine identifier, then hands the results to shared post-restore steps. The pre-restore
 * override checks host OS compatibility and normalises the VM and VHD destination folders. It also
 * checks those folders against the original file locations, optionally checks free space, and
 * creates the shared-operations helper and the VSS restore provider. The main override reads the
 * snapshot default GUID and VSS metadata, copies each file through a data transfer provider while
 * polling its progress, and records each destination whose copy succeeded. The post-restore
 * override passes the new GUID, metadata, substitutions and copied files to the shared helper, so
 * it depends on state set by the two earlier overrides and must run after them.
 */
using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Base.Extensions;
using Lannoto.Base.IO;
using Lannoto.Base.Type;
using Lannoto.Base.Web;
using Lannoto.Base.Web.AppAmendment;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Agent;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Host;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Repositories.BackupHistoryRepository;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.ControllersV5.LocalControllers
{
    /// <summary>
    /// A run controller class that can be instantiated and run with local job and activity objects
    /// </summary>
    public class HyperVRestoreController : BaseRestoreController
    {
        #region private fields
        /// <summary>
        /// Set in MainRestoreOperations from the VSS metadata provider and passed to GetDestFile
        /// for every file when mapping source paths to destinations.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Filled by the same call as defaultGuid, as an out value, and read only by
        /// PostRestoreOperations.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// Generated once per controller instance, so the VSS provider, destination naming, the
        /// restore retrospective and post-restore steps all share one identity for the restored
        /// machine.
        /// </summary>
        private readonly string newGuid;
        /// <summary>
        /// One shared list handed to GetDestFile for every file and then to PostRestoreMethods, so
        /// whatever the helper records here while mapping paths reaches the post-restore step.
        /// </summary>
        private readonly SortedList<string, string> substitutions;
        /// <summary>
        /// Holds only destinations whose transfer ended Successful; on failure these are deleted,
        /// on success they are logged and passed to post-restore.
        /// </summary>
        private readonly List<string> restoredFileList;

        /// <summary>
        /// Created in PlatformSpecificPreRestoreOperations; MainRestoreOperations and
        /// PostRestoreOperations dereference it, so that override must have run first.
        /// </summary>
        private SharedRestoreOperations sharedRestoreOperations;
        /// <summary>
        /// Created during pre-restore with the adjusted main path; used there for the free-space
        /// check and later by the post-restore helper.
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;
        #endregion private fields

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="job">A job - FilterService/Contracts/Data/Jobs/Job.cs</param>
        /// <param name="providerFactory">A factory object to provide the functional aspects of the job - FilterService/Contracts/IProviderFactory.cs</param>
        /// <param name="logProvider">A provider of statistic and logging capabilities - FilterService/Contracts/Interfaces/Logging/ILogProvider.cs</param>
        /// <param name="remote">Whether this is being invoked by a remote call</param>
        /// <param name="remoteInvokerAddress">Containing the address of the remote caller (only valid when remote = true)</param>
        public HyperVRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider,
            bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            this.newGuid = Guid.NewGuid().ToString().ToUpper();
            this.substitutions = new SortedList<string, string>();
            this.restoredFileList = new List<string>();
        }

        #region public and internal helper functions

        /// <summary>
        /// Validates the target host and destinations and prepares the helpers before any file is
        /// copied; every check is delegated to RestoreProvider.
        /// </summary>
        protected override void PlatformSpecificPreRestoreOperations()
        {
            // If the OS lookup throws, the failure is only logged and the compatibility check
            // below still runs with this default enum value.
            HostOperatingSystemType restoreHostOperatingSystem = default(HostOperatingSystemType);
            try
            {
                restoreHostOperatingSystem = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }
            //  Check whether the restore host is capable of supporting the type of data being restored
            this.RestoreProvider.CheckVersionCompatibility(restoreHostOperatingSystem, this.BackupHistoryEntry.HostOperatingSystem);

            // Must exist before MainRestoreOperations, which calls GetDestFile on it for every
            // file.
            this.sharedRestoreOperations = new SharedRestoreOperations(this.Job, this.ProviderFactory, this.Logger);

            // Check if the selected location is valid and adjust values if user has selected a sub-folder
            bool vmAndVhdsSameLocation = RestoreParameters.MainRestorePath.Equals(RestoreParameters.VhdRestorePath, StringComparison.OrdinalIgnoreCase);
            // The equality test is taken before either path is rewritten, so when both pointed to
            // the same folder (ignoring case) the VHD path simply reuses the adjusted main path
            // instead of being checked a second time.
            RestoreParameters.MainRestorePath = this.RestoreProvider.CheckRestoreLocation(RestoreParameters.MainRestorePath,
                RestoreParameters.NewRestoreVmName);
            RestoreParameters.VhdRestorePath = vmAndVhdsSameLocation
                ? RestoreParameters.MainRestorePath
                : this.RestoreProvider.CheckRestoreLocation(RestoreParameters.VhdRestorePath, RestoreParameters.NewRestoreVmName);
            // Source paths of every file in the list, updated or not, are checked against the
            // final destinations.
            var filePathList = this.RestoreFileList.Select(backupFile => backupFile.SourceFilePath).ToList();
            this.RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(filePathList, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath);

            string vssLogfile = this.ProviderFactory.GetVssLogPath("RESTORE");
            Log(MethodBase.GetCurrentMethod().Name, "Vss log file to use = " + vssLogfile);

            // Built after the path adjustment so the provider receives the final main restore path
            // and the same newGuid used for destination naming.
            this.vssRestoreProvider = this.ProviderFactory.GetVssRestoreProviderInstance(newGuid, RestoreParameters.MainRestorePath, vssLogfile, Logger);

            // The free-space check is skipped when the parameters request it or when the override
            // marker file exists in the override folder.
            if (!RestoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                // Only updated, non-excluded files count; for example three files of 10, 20 and 30
                // GB with the 30 GB one excluded give 30 GB expected.
                long totalExpectedSize = 0;
                foreach (var file in RestoreFileList.Where(file => file.Updated && !file.Excluded))
                {
                    totalExpectedSize += file.OriginalSize;
                }
                this.RestoreProvider.CheckFreeSpace(this.ProviderFactory.DriveProvider, vssRestoreProvider, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath, totalExpectedSize);
            }
        }

        /// <summary>
        /// Copies every file in the restore list, deleting the already copied ones if any step
        /// fails.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Exception ex;
            string methodName = MethodBase.GetCurrentMethod().Name;

            this.Log(methodName, "Main restore operations...");

                // Errors come back through the out parameter instead of being thrown; a non-null
                // one is wrapped and rethrown before any file is touched.
                this.defaultGuid =
                    ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(
                        BackupHistoryEntry.GuestOsRestoreExtraInfo,
                        this.Job.VirtualMachineSystemId,
                        RestoreParameters.MainRestorePath, out
                            this.vssMetadata,
                        out ex, Logger);
            if (ex != null)
            {
                throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", ex);
            }

            this.CheckControllerAbort();

            // Set only as the last statement of the try block, so any exception, including an
            // abort, leaves it false and triggers cleanup in the finally block.
            bool succesfull = false;
            try
            {
                this.Log(methodName, "Starting to process file list...");
                this.ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                this.ProgressObject.Total = 0;
                this.SetProgressObject(ProgressObject);


                //  sort backupfile list so that config files are first in the list
                List<BackupFile> sortedBackupFileList = this.RestoreFileList.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();
                // Config files come first while Where keeps the original relative order; if only
                // the second of three entries is a config file, the order becomes second, first,
                // third.
                sortedBackupFileList.AddRange(this.RestoreFileList.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));
                this.RestoreFileList = sortedBackupFileList;

                // Records every computed destination in list order; it reaches the retrospective
                // only after the whole loop completes.
                var restoredDestinationFiles = new List<string>();
                foreach (var backupFile in this.RestoreFileList)
                {
                    // Checked per file so an abort takes effect between transfers as well as
                    // during polling.
                    this.CheckControllerAbort();

                    string sourcePath = Paths.CombineMultiple(this.VmBackupFolder, backupFile.DirectoryIdentifier,
                        backupFile.BackupFileName);
                    // The destination depends on the restore parameters, the new and default GUIDs
                    // and the shared substitutions list.
                    string destFile = sharedRestoreOperations.GetDestFile(RestoreParameters, substitutions,
                        sourcePath, backupFile.SourceFilePath, newGuid, defaultGuid);
                    restoredDestinationFiles.Add(destFile);

                    // Paired with EndRegion in the inner finally block so the log region closes
                    // even when the transfer throws.
                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Processing restore of file: " + backupFile.SourceFilePath);
                    try
                    {
                        this.Log(methodName, "Backup location = " + sourcePath);
                        this.Log(methodName, "Restoring to = " + destFile);

                        // The actual transfer of the temp file to its final location
                        this.ProgressObject.Current = 0;
                        this.ProgressObject.Total = 0;
                        this.ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                        this.ProgressObject.FileCurrent++;
                        this.ProgressObject.ShowMarquee = true;
                        this.ProgressObject.AllowAbort = false;
                        this.ProgressObject.CurrentFilePath = backupFile.SourceFilePath;
                        this.ProgressObject.ShowingCurrentInBytes = false;
                        this.SetProgressObject(this.ProgressObject);

                        // A temporary folder is created only for delta file types; otherwise an
                        // empty folder path is passed to the descriptor.
                        var persistentTemporaryFolderProvider = SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath) ? ProviderFactory.GetIPersistentTempFolderProvider(this.Logger, FileAndFolderNames.DataTransferTemp, "") : null;
                        var dataTransferDescriptor = DataTransferDescriptor.GetRestoreDescriptor(sourcePath,
                            destFile,
                            SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath),
                            backupFile.VersionTimestamp,
                            backupFile.Treatment,
                            persistentTemporaryFolderProvider == null ? "" : persistentTemporaryFolderProvider.FolderPath,
                            this.Password,
                            Paths.Combine(VmBackupFolder, FileAndFolderNames.VerificationDatabase),
                            false,
                            this.RestoreParameters.RestoreWithChecksumVerifications,
                            null,
                            ProviderFactory.PathTimestampProvider, Logger);

                        IDataTransferProvider dtProvider = ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptor);
                        dtProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;
                        // The loop below polls once a second until the result is no longer
                        // Running, pushing progress even when no event arrives.
                        dtProvider.ProcessFile(String.Empty);

                        BaseResult backupResult;
                        do
                        {
                            System.Threading.Thread.Sleep(1000);

                            CommonDtProgressHandler(dtProvider.GetProgress());

                            backupResult = dtProvider.GetResult();

                            // Called on every poll so pause, throttle and abort requests reach the
                            // running transfer.
                            CheckAbortPauseThrottle(dtProvider);
                        } while (backupResult == BaseResult.Running);
                        dtProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                        // The connection to the backup folder is refreshed after each file before
                        // the result is acted on.
                        RestoreProvider.RefreshConnection(ProviderFactory.DriveProvider, VmBackupFolder);
                        switch (backupResult)
                        {
                            // Only a Successful result records the destination and removes the
                            // delta temp folder; Failed rethrows the provider's exception, Aborted
                            // becomes OperationCanceledException and any other value throws
                            // ArgumentOutOfRangeException, all leaving succesfull false.
                            case BaseResult.Successful:
                                restoredFileList.Add(destFile);
                                if (persistentTemporaryFolderProvider != null)
                                {
                                    persistentTemporaryFolderProvider.Delete();
                                }
                                break;
                            case BaseResult.Failed:
                                throw dtProvider.GetException();
                            case BaseResult.Aborted:
                                throw new OperationCanceledException();
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    finally
                    {
                        Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName));
                    }
                }

                ((OperationRetrospective.RestoreRetrospective)this.Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;
                ((OperationRetrospective.RestoreRetrospective)this.Job.OperationRetrospective).RestoreDestinationFiles = restoredDestinationFiles;

            succesfull = true;
            }
            finally
            {
                // Only fully transferred files are deleted; each deletion has its own try so one
                // failure does not stop the rest, and the original exception still propagates
                // after this block.
                if (!succesfull)
                {
                    this.Log(methodName, "Restore Failure, deleting Files");
                    // delete copied files in the event of a failed copy
                    foreach (string file in this.restoredFileList)
                    {
                        this.Log(methodName, "Deleting: " + file);
                        try
                        {
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception deletionException)
                        {
                            this.Log(methodName, "Exception when deleting file", deletionException);
                        }
                    }
                }
                else
                {
                    this.Log(methodName, "RestoreDirectory Success");
                    foreach (var file in this.restoredFileList)
                    {
                        this.Log(methodName, "Copied File: " + file);
                    }
                }
            }
        }

        /// <summary>
        /// Progress events without progress data are ignored.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                CommonDtProgressHandler(e.DataTransferProgress);
            }
        }

        /// <summary>
        /// Runs the shared post-restore steps and turns their failures into job messages instead of
        /// exceptions.
        /// </summary>
        protected override void PostRestoreOperations()
        {
            // Base post-restore work runs before the VM-specific steps.
            base.PostRestoreOperations();
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Post restore operations...");
                Exception ex;
                Exception warningEx;
                // Uses state from both earlier overrides: vssMetadata from the main step and
                // vssRestoreProvider from pre-restore.
                this.sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, RestoreParameters, restoredFileList,
                    substitutions, vssRestoreProvider, out ex, out warningEx);

            // A hard failure is recorded as an Error message on the job; the method still returns
            // normally.
            if (ex != null)
            {
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, Job.ID,
                        ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error, false));
            }
            if (warningEx != null) //custom provided icon is a warning icon and we should make the severity match as well.
            {
                // The message is built as an Error and then downgraded to Warning, and WarningIcon
                // is set alongside it.
                ErrorMessage warningErr = ErrorMessageHandler.BuildFromException(DateTime.Now, warningEx, Job.ID,
                    ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error, false);
                warningErr.Severity = ErrorMessageSeverity.Warning;
                WarningIcon = true;
                AddErrorMessage(warningErr);
            }
        }
        #endregion private helper functions
    }
}
