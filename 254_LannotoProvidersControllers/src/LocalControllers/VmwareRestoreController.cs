/*
 * Restores a VMware virtual machine from a local backup folder. It first pulls the configuration
 * file out of the backup, undoing any treatment when one is set, and uses its bytes to build a
 * VMware restore provider. Every other file in the restore list is then streamed into a restore
 * stream from that provider through a data transfer provider that is polled once a second. The
 * shared ProgressObject is updated both by that polling and by the progress event. Once the
 * provider exists and the try block is entered, ReleaseRestore runs in a finally and is told
 * whether every file went through.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.EventArgs;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.Common;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Connection;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.DataTransfer;
using Lannoto.Resources.Strings;
using Paths = Lannoto.Base.IO.Paths;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;

namespace Lannoto.Providers.Controllers.LocalControllers
{
    /// <summary>
    /// Controller for performing vmware restore operations.
    /// </summary>
    public class VmwareRestoreController : BaseRestoreController
    {
        /// <summary>
        /// Controller for performing vmware restore operations.
        /// </summary>
        /// <param name="job">Job associated with this restore operation.</param>
        /// <param name="providerFactory">Common provider factory.</param>
        /// <param name="logger">Logger object for this controller to use.</param>
        /// <param name="remote">True if the controller is operating remotely.</param>
        /// <param name="remoteInvokerAddress">Remote path of caller esle null.</param>
        public VmwareRestoreController(Job job, IProviderFactory providerFactory,
            ILogProvider logger, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logger, remote, remoteInvokerAddress)
        {

        }

        /// <summary>
        /// Platform specific functionality.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Main restore operations...");
            var committed = false;
            IVmwareRestoreProvider vmwareRestoreProvider;

            #region configuration file

            // First throws if the restore list has no entry keyed as the configuration path, so a
            // restore cannot start without the config file.
            var configFile =
                RestoreFileList.First(file => file.Key == FileAndFolderNames.ConfigPath);
            //get the config file
            using (var ms = new MemoryStream())
            {
                Log(MethodBase.GetCurrentMethod().Name, "Getting config file...");
                // A fresh Guid is appended to each temporary name, so the plain copy and the
                // treated copy never share a path, and leftovers from other runs are not reused.
                var configFileCopy = Paths.Combine(
                    TemporaryFolderProvider.FolderPath,
                    FileAndFolderNames.ConfigFile + Guid.NewGuid());
                var configFileCopyEncrypted = Paths.Combine(
                    TemporaryFolderProvider.FolderPath,
                    FileAndFolderNames.ConfigFile + Guid.NewGuid());

                Log(MethodBase.GetCurrentMethod().Name, 
                    $"Copying: {configFile} to: {configFileCopy}");
                // The config source is built from the file's ToString value, while the data files
                // below are located by their BackupFileName.
                var configSource = Paths.CombineMultiple(
                            VmBackupFolder, configFile.DirectoryIdentifier,
                            configFile.ToString());

                // Any treatment other than None goes through ExpressTransferProvider, which reads
                // the local treated copy and writes the result to configFileCopy using Password
                // and the file's treatment.
                if (configFile.Treatment != Treatment.TreatmentType.None)
                {
                    // Just in case the configuration file is encrypted, 
                    // decrypt it first. And decrypt the filename as well.
                    FileOp.SafeCopy(
                            configSource,
                            configFileCopyEncrypted);
                    // The raw backup copy is made first, so the transfer provider reads from the
                    // temporary folder rather than from the backup folder itself.
                    var provider = new ExpressTransferProvider();
                    provider.Copy(configFileCopyEncrypted, configFileCopy, true,
                        configFile.Treatment, Password, Logger);
                }
                else
                {
                    // Not encrypted, just copy.
                    FileOp.SafeCopy(configSource, configFileCopy);
                }
                
                // The whole config file is read into a buffer sized from the stream length, and
                // the int casts bound it to what fits in an int.
                Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");
                using (var fileStream = new AltFileStream(
                        configFileCopy, AltFileStream.OpenMode.Read))
                {
                    var buffer = new byte[fileStream.Length];
                    fileStream.Read(buffer, 0, (int)fileStream.Length);
                    ms.Write(buffer, 0, (int)fileStream.Length);

                    // Besides the config bytes, the provider gets the backup file names that are
                    // neither excluded nor the config entry, together with the target host, the
                    // new VM name, the datastore and the NIC option.
                    vmwareRestoreProvider =
                       ProviderFactory.GetVmwareRestoreProvider(
                            Logger,
                            RestoreParameters.RestoreToHost,
                            RestoreParameters.NewRestoreVmName,
                            ms,
                            RestoreParameters.DisableNicCard,
                            RestoreParameters.DataStoreName,
                            BackupHistoryEntry.Files
                                .Where(f => !f.Excluded &&
                                    f.Key != FileAndFolderNames.ConfigPath)
                                .Select(e => e.BackupFileName)
                                .ToList());
                }

                Log(MethodBase.GetCurrentMethod().Name, "Got provider");
            }

            // This abort check sits before the try block, so an abort here leaves without reaching
            // PrepareRestore or ReleaseRestore.
            CheckControllerAbort();

            #endregion

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Preparing restore...");
                //prepare the restore
                bool nicDisabled;
                // nicDisabled comes back through the out parameter and tells whether the restored
                // machine's network card was turned off.
                vmwareRestoreProvider.PrepareRestore(out nicDisabled);
                if (nicDisabled)
                {
                    // Add warning message that user needs to re-create nic card on the restore virtual machine.
                    var errorMessage =
                        ErrorMessageHandler.BuildFromException(
                            DateTime.Now,
                            new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"),
                            Job.ID,
                            ErrorMessageOperationType.VmRestore,
                            ErrorMessageSeverity.Warning,
                            false);

                    // Only a warning is recorded here, and the restore goes on.
                    AddErrorMessage(errorMessage);
                }

                #region Restore

                //iterate over all selected files	
                Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");
                // Total is reset to zero before the file loop and again for each file.
                ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject, false);

                // The config entry is skipped because it was already used to build the provider.
                foreach (var file in RestoreFileList
                            .Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    // Data files are found under the backup folder by directory identifier and
                    // BackupFileName.
                    var sourceFilePath = Paths.CombineMultiple(
                            VmBackupFolder, file.DirectoryIdentifier,
                            file.BackupFileName);
                    // The region opened here is closed in the finally below, even when a transfer
                    // throws.
                    Logger.StartRegion(Logger.GetTypeMethodLabel(
                        GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        "Processing restore of file: " + file.SourceFilePath);

                    try
                    {
                        Log(MethodBase.GetCurrentMethod().Name,
                            "Backup location = " + sourceFilePath);
                        ProgressObject.Current = 0;
                        ProgressObject.Total = 0;
                        ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                        // FileCurrent counts up from its previous value, once per file, before
                        // that file's transfer starts.
                        ProgressObject.FileCurrent += 1;
                        ProgressObject.ShowMarquee = true;
                        // Abort is not offered in the progress display during each file, but
                        // CheckAbortPauseThrottle is still checked while polling.
                        ProgressObject.AllowAbort = false;
                        ProgressObject.CurrentFilePath = file.SourceFilePath;
                        ProgressObject.ShowingCurrentInBytes = false;
                        SetProgressObject(ProgressObject, false);

                        //get the destination stream
                        Log(MethodBase.GetCurrentMethod().Name, "Obtaining restore stream");
                        // The restore stream is disposed when the transfer finishes or throws,
                        // before the next file is opened.
                        using (var fileStream =
                                vmwareRestoreProvider.GetRestoreStream(file.Key))
                        {
                            Log(MethodBase.GetCurrentMethod().Name, $"Opened restore stream");

                            // The VMWare web service returns the available disk space 
                            // (provisioned size for thick disks, and actual space for thin provisioned disks)
                            // This will get the data store free space
                            Log(MethodBase.GetCurrentMethod().Name,
                                "Checking free space on datastore in case of thin provisioned disks");
                            // Free space is read again for every file, because earlier
                            // thin-provisioned disks may have used up space on the datastore.
                            var freespace = ProviderFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(
                                RestoreParameters.RestoreToHost,
                                RestoreParameters.DataStoreName);
                            Log(MethodBase.GetCurrentMethod().Name, $"Free space = {freespace}");

                            // Monitor file creation to sync up time between host and backup server every 10 minutes.
                            var currentlyLoggedMinute = -1;

                            // A persistent temporary folder is requested only for delta-type
                            // sources, and the descriptor gets an empty path otherwise.
                            IPersistentTemporaryFolderProvider tempFolder =
                                SourceFileTypes.IsFileDeltaType(file.SourceFilePath)
                                    ? ProviderFactory.GetIPersistentTempFolderProvider(Logger,
                                        FileAndFolderNames.DataTransferTemp)
                                    : null;

                            // The descriptor takes the backup path, the destination stream, the
                            // treatment, the password, the verification database in the backup
                            // folder, the checksum flag and the free space.
                            var descriptor = DataTransferDescriptor.GetRestoreDescriptor(sourceFilePath, fileStream, true,
                                file.VersionTimestamp, file.Treatment,
                                tempFolder == null ? "" : tempFolder.FolderPath,
                                Password, Paths.Combine(
                                    VmBackupFolder,
                                    FileAndFolderNames.VerificationDatabase),
                                false, RestoreParameters.RestoreWithChecksumVerifications,
                                freespace, null, ProviderFactory.PathTimestampProvider,
                                Logger);
                            // The transfer provider is built entirely from the descriptor and is
                            // then started by ProcessFile.
                            var dtProvider = ProviderFactory.GetDataTransferProviderInstance(descriptor);

                            // Monitor backup progress to update the UI via a progress event handler
                            dtProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;

                            dtProvider.ProcessFile();

                            BaseResult result;
                            do
                            {
                                // Every second the loop reads progress and result and checks for
                                // abort, pause or throttling, until the result leaves InProgress.
                                Thread.Sleep(1000);
                                CommonDtProgressHandler(dtProvider.GetProgress());

                                result = dtProvider.GetResult();

                                // Keep a server-client time sync every 10 minutes
                                if (DateTime.Now.Minute%10 == 0 && DateTime.Now.Minute != currentlyLoggedMinute)
                                {
                                    // The sync fires once per minute divisible by ten. For
                                    // example, a poll at minute 20 syncs, later polls in minute 20
                                    // are skipped because currentlyLoggedMinute is 20, and the
                                    // next sync comes at minute 30.
                                    currentlyLoggedMinute = DateTime.Now.Minute;
                                    vmwareRestoreProvider.GetServerTime();
                                }

                                // This can stop the transfer or throw when the job is aborted,
                                // paused or throttled.
                                CheckAbortPauseThrottle(dtProvider);

                            } while (result == BaseResult.InProgress);

                            // The handler is removed before the result is acted on, so a throwing
                            // case does not leave it attached to this provider.
                            dtProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                            switch (result)
                            {
                                case BaseResult.Success:
                                    // The delta temporary folder is deleted only after a
                                    // successful transfer.
                                    tempFolder?.Delete();
                                    break;
                                case BaseResult.Failed:
                                    // A failed transfer rethrows the provider's own exception,
                                    // which stops the loop and skips the remaining files.
                                    throw dtProvider.GetException();
                                case BaseResult.Cancelled:
                                    throw new OperationCanceledException();
                                default:
                                    // Any result other than Success, Failed or Cancelled is
                                    // treated as invalid.
                                    throw new ArgumentOutOfRangeException();
                            }
                        }
                    }
                    finally
                    {
                        Logger.EndRegion(Logger.GetTypeMethodLabel(
                            GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                    }
                }

                #endregion Restore

                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId
                    = vmwareRestoreProvider.GetRestoredVirtualMachineId();

                // committed is set only after every file was transferred and the restored VM id
                // was stored on the retrospective.
                committed = true; //no exceptions so this restore is committed
            }
            finally
            {
                //must call release restore to release the VMware won
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    // ReleaseRestore is told through committed whether the restore completed, so
                    // the provider can keep or undo the restored machine.
                    vmwareRestoreProvider.ReleaseRestore(committed);
                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception e)
                {
                    // Keep exception if there is one in progress, it is more significant
                    if (committed)
                    {
                        // When committed, no earlier exception is pending, so a release failure is
                        // the job's error and is rethrown. Otherwise it is only logged, and the
                        // original exception keeps propagating.
                        throw;
                    }

                    // Log the exception from release only (exception in progress is more significant
                    Log(MethodBase.GetCurrentMethod().Name,
                        "ADDITIONAL ERROR WHEN RELEASING RESTORE", e);
                }
            }
        }

        /// <summary>
        /// Event-driven progress goes to the same handler as the polled progress, and null payloads
        /// are ignored.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                CommonDtProgressHandler(e.DataTransferProgress);
            }
        }
    }
}
