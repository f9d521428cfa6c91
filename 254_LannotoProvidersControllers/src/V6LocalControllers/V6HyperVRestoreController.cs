/*
 * Restores a Hyper-V virtual machine from a V6 backup folder in three stages that share state
 * through the instance fields. PlatformSpecificPreRestoreOperations checks compatibility, settles
 * the main and VHD restore paths, creates the shared Hyper-V helper and the VSS restore provider,
 * and checks free space. MainRestoreOperations reads the default GUID and VSS metadata, then
 * copies every backup file to a destination path built from a fresh GUID. If any step throws, it
 * deletes the files it has already restored. PostRestoreOperations passes the new GUID, metadata,
 * restored file list and substitutions to the shared helper and turns its two failure outputs into
 * job messages.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.HyperV.Utilities;
using Paths = Lannoto.Base.IO.Paths;
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Credentials;
using Lannoto.Resources.Strings;
using FileOp = Lannoto.Base.IO.FileOp;

#endregion

namespace Lannoto.Providers.Controllers.V6LocalControllers
{
    /// <summary>
    /// Each instance covers one restore run: its GUID, substitution map and restored-file list are
    /// filled by one stage and read by the next.
    /// </summary>
    [Obsolete("It is part of old V6 which is still supported. Should not be used in future code")]
    public class V6HyperVRestoreController : V6BaseRestoreController
    {
        #region Private Fields

        /// <summary>
        /// Set by MainRestoreOperations from the VSS template and passed to GetDestFile for each
        /// file.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Filled through an out parameter by the same call that sets defaultGuid, and read only by
        /// PostRestoreOperations.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// Generated once per instance, so every destination path, the VSS provider and the
        /// retrospective's restored machine id use the same identifier.
        /// </summary>
        private readonly string newGuid;
        /// <summary>
        /// The same instance goes to GetDestFile for every file and then to PostRestoreMethods, so
        /// whatever the helper stores in it while building paths is still there after the restore.
        /// </summary>
        private readonly SortedList<string, string> substitutions;
        /// <summary>
        /// Holds destination paths only of files whose transfer ended in Success, in restore order.
        /// It is the rollback list on failure and the file list handed to post-restore.
        /// </summary>
        private readonly List<string> restoredFileList;

        /// <summary>
        /// Assigned only in PlatformSpecificPreRestoreOperations; the main and post stages
        /// dereference it, so they need that method to have run first.
        /// </summary>
        private HyperVSharedRestoreOperations sharedRestoreOperations;
        /// <summary>
        /// Built for the final MainRestorePath and newGuid; used in the free space check and again
        /// in post-restore.
        /// </summary>
        private IVssRestoreProvider vssRestoreProvider;

        #endregion Private Fields
      
        public V6HyperVRestoreController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            newGuid = Guid.NewGuid().ToString().ToUpper();            
            substitutions = new SortedList<string, string>();
            restoredFileList = new List<string>();
        }

        /// <summary>
        /// Prepares the restore: if any check here throws, the later stages have no helper or VSS
        /// provider to work with.
        /// </summary>
        protected override void PlatformSpecificPreRestoreOperations()
        {          
            // Stays UNKNOWN if the agent lookup throws, so the compatibility check still runs
            // instead of the exception ending the restore.
            var hostOs = HostOperatingSystemType.UNKNOWN;
            try
            {                
                //Get host OS for backup history for checking VSS provider compatibility
                hostOs = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Cannot get OS details - HostOperatingSystem in backup history will be empty", ex);
            }

            //Check version compatibility using backup history's host operating system as this is the OS of the host that did the backup 
            // - which is the host that we should use the VSS provider template from
            RestoreProvider.CheckVersionCompatibility(hostOs, BackupHistoryEntry.HostOperatingSystem);
            
            
            sharedRestoreOperations = new HyperVSharedRestoreOperations(Job.VirtualMachineSystemId,
                ProviderFactory.HyperVConfigParser, ProviderFactory.VhdUtilities, ProviderFactory.ProfileFolderProvider,
                this.Logger);

            //Amend restore path if needed
            bool vhdSamePath = RestoreParameters.MainRestorePath.Equals(RestoreParameters.VhdRestorePath, StringComparison.OrdinalIgnoreCase);
            // vhdSamePath is measured before either path is rewritten. When both paths started
            // equal (ignoring case), the VHD path takes the adjusted main path instead of being
            // checked on its own.
            RestoreParameters.MainRestorePath = RestoreProvider.CheckRestoreLocation(RestoreParameters.MainRestorePath, RestoreParameters.NewRestoreVmName);
            RestoreParameters.VhdRestorePath = !vhdSamePath ? RestoreProvider.CheckRestoreLocation(RestoreParameters.VhdRestorePath, RestoreParameters.NewRestoreVmName) : RestoreParameters.MainRestorePath;

            //Check for restore location same as or child of original location          
            List<string> backupFileSourcePaths = RestoreFileList.Select(backupFile => backupFile.SourceFilePath).ToList();
            // Runs after the paths are adjusted, so every backed-up source path is compared
            // against the final locations.
            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(backupFileSourcePaths, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath);

            
            //Log linker to use
            var vssLogPath = ProviderFactory.GetVssLogPath("RESTORE");
            Log(MethodBase.GetCurrentMethod().Name, "Vss log file to use = " + vssLogPath, null);
            
            //Get VSS provider
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, RestoreParameters.MainRestorePath,vssLogPath, Logger);

            //Check free space
            if (!RestoreParameters.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                // Reached only when neither the parameter override nor the override marker file
                // under the profile folder parent is present.
                long totalRestoreSize = 0;
                // Only files that are Updated and not Excluded count, by OriginalSize. For
                // example, updated files of 10 GB and 2 GB plus an excluded 5 GB file give 12 GB.
                foreach (BackupFile file in RestoreFileList.Where(file => file.Updated && !file.Excluded))
                {
                    totalRestoreSize += file.OriginalSize;
                }

                // Both target paths and the VSS provider go into the check, so it covers the VHD
                // location even when it differs from the main one.
                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, RestoreParameters.MainRestorePath, RestoreParameters.VhdRestorePath, totalRestoreSize);
            }
        }

        /// <summary>
        /// Copies every file in RestoreFileList, then records the new machine id and destinations;
        /// on any exception it deletes the files restored so far and the exception propagates.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            string method = MethodBase.GetCurrentMethod().Name;
            Log(method, "Main restore operations...", null);

            //Get default guid from VSS template
            Exception defaultGuidException;
            // A failure comes back through defaultGuidException instead of being thrown, so it is
            // checked explicitly below.
            defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(BackupHistoryEntry.GuestOsRestoreExtraInfo,
                Job.VirtualMachineSystemId, RestoreParameters.MainRestorePath, out vssMetadata, out defaultGuidException, Logger);

            if (defaultGuidException != null)
            {
                // Uses a fixed code as the message and keeps the provider's exception as the inner
                // exception.
                throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", defaultGuidException);
            }

            CheckControllerAbort();

            //Process all normal (non dat, xml, bin etc) files
            var status = false;
            // status becomes true only after the loop and the retrospective update finish. Any
            // exception, abort or non-success result leaves it false, which selects rollback in
            // the finally block.
            try
            {
                Log(method, "Starting to process file list...", null);
                ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject, false);

                //Bodge to process config files first as it is often needing free space override which causes actual restore files to be deleted on failure  
                //This is done so that we might get additional error corrections in remote support
                var fileList = RestoreFileList.Where(backupFile => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();                   
                // A stable reorder: config files come first, then the rest, each group keeping its
                // original order. For example, [A, B, C] where only B is a config file becomes [B,
                // A, C].
                fileList.AddRange(RestoreFileList.Where(backupFile => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));
                RestoreFileList = fileList;
                
                // Each path is added before its transfer starts, so it includes a file that fails.
                // It reaches the retrospective only after every file succeeds.
                var destFileList = new List<string>();

                foreach (var backupFile in RestoreFileList)
                {
                    CheckControllerAbort();

                    // Location of the stored copy: backup folder, then the file's directory
                    // identifier, then its backup file name.
                    var origJobPath = Paths.CombineMultiple(VmBackupFolder, backupFile.DirectoryIdentifier, backupFile.BackupFileName);

                    //Get full path
                    var destFile = sharedRestoreOperations.GetDestFile(RestoreParameters, substitutions, origJobPath,
                        backupFile.SourceFilePath, newGuid, defaultGuid);
                             
                    destFileList.Add(destFile);
                    
                    // The region is closed in the finally below, so a failed file still ends its
                    // log region.
                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), method), "Processing restore of file: " + backupFile.SourceFilePath);
                    try
                    {

                        Log(method, "Backup location = " + origJobPath, null);
                        Log(method, "Restoring to = " + destFile, null);

                        ProgressObject.Current = 0;
                        ProgressObject.Total = 0;
                        ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                        // Counts files across the whole loop, while Current and Total are reset
                        // for each file.
                        ProgressObject.FileCurrent++;
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = false;
                        ProgressObject.CurrentFilePath = backupFile.SourceFilePath;
                        ProgressObject.ShowingCurrentInBytes = false;
                        SetProgressObject(ProgressObject, false);

                        IPersistentTemporaryFolderProvider deltaTempFolderProvider = null;
                        // A persistent temporary folder is created only for delta-type files and
                        // deleted below only on Success.
                        if (SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath))
                        {
                            deltaTempFolderProvider = ProviderFactory.GetIPersistentTempFolderProvider(Logger,
                                FileAndFolderNames.DataTransferTemp);
                        }

                        IDataTransferProvider provider =
                            ProviderFactory.GetDataTransferProviderInstance(
                                DataTransferDescriptor.GetRestoreDescriptor(origJobPath,
                                    destFile,
                                    SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath),
                                    backupFile.VersionTimestamp,
                                    backupFile.Treatment,
                                    deltaTempFolderProvider == null ? "" : deltaTempFolderProvider.FolderPath,
                                    Password,
                                    Paths.Combine(VmBackupFolder, FileAndFolderNames.VerificationDatabase),
                                    false,
                                    RestoreParameters.RestoreWithChecksumVerifications,
                                    null,
                                    ProviderFactory.PathTimestampProvider,
                                    Logger));

                        // The push handler and the one-second poll both feed
                        // CommonDtProgressHandler; the handler is removed once polling ends.
                        provider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;

                        provider.ProcessFile(string.Empty);

                        BaseResult result;

                        do
                        {
                            // Polls once a second, pushing progress, reading the result and
                            // checking for abort, until the result leaves InProgress.
                            Thread.Sleep(1000);
                            CommonDtProgressHandler(provider.GetProgress());
                            result = provider.GetResult();
                            CheckControllerAbort();
                       }
                        while (result == BaseResult.InProgress);

                        provider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                        // Runs after every file whatever the result, before the result is acted
                        // on.
                        RestoreProvider.RefreshConnection(ProviderFactory.DriveProvider, VmBackupFolder);
                        switch (result)
                        {
                            case BaseResult.Success:
                                // Only successful files are recorded, so rollback deletes files
                                // that finished copying plus nothing else.
                                restoredFileList.Add(destFile);
                                if (deltaTempFolderProvider != null)
                                {
                                    deltaTempFolderProvider.Delete();
                                }

                                break;
                            case BaseResult.Failure:
                                // Failure, Abort and any unexpected result all throw, which leaves
                                // status false and triggers deletion of the files already
                                // restored.
                                throw provider.GetException();
                            case BaseResult.Abort:
                                throw new OperationCanceledException();
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    finally
                    {
                        Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), method));
                    }
                }

                //If we reach here, it means all files have been restored - set successful restored id                             
                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;

                ((RestoreRetrospective)Job.OperationRetrospective).RestoreDestinationFiles = destFileList;
                status = true;
            }
            finally
            {
                // Each deletion error is logged and skipped so the remaining files are still
                // removed; the original exception continues after this block.
                if (!status)
                {
                    Log(method, "Restore Failure, deleting Files", null);
                    foreach (string file in restoredFileList)
                    {
                        Log(method, "Deleting: " + file, null);
                        try
                        {
                            FileOp.SafeDelete(file);
                        }
                        catch (Exception ex)
                        {
                            Log(method, "Exception when deleting file", ex);

                        }
                    }
                }
                else
                {
                    Log(method, "RestoreDirectory Success", null);
                    foreach (string file in restoredFileList)
                    {
                        Log(method, "Copied File: " + file, null);
                    }
                }
            }
        }

        /// <summary>
        /// Progress events without a payload are ignored.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                CommonDtProgressHandler(e.DataTransferProgress);
            }
        }

        /// <summary>
        /// Runs the base post-restore work first, then the Hyper-V specific steps, which read the
        /// GUID, metadata, file list and substitutions left by MainRestoreOperations.
        /// </summary>
        protected override void PostRestoreOperations()
        {
            base.PostRestoreOperations();

            string method = MethodBase.GetCurrentMethod().Name;
            Log(method, "Post restore operations...", null);

            // Both failures come back through out parameters instead of being thrown, so each can
            // be reported with its own severity.
            sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, RestoreParameters, restoredFileList, substitutions,
                vssRestoreProvider, out var unPublishException, out var vssComponentException);

            if (unPublishException != null)
            {
                // An unpublish failure is reported at Error severity.
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, unPublishException, Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error), false);
            }

            if (vssComponentException != null)
            {
                // A VSS component failure is built as an error, downgraded to a warning and also
                // raises the warning icon.
                ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, vssComponentException, Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Error);
                errorMessage.Severity = ErrorMessageSeverity.Warning;
                WarningIcon = true;
                AddErrorMessage(errorMessage, false);
            }

        }
    }
}
