/*
 * Restores a VMware virtual machine from a V6 backup folder by first rebuilding its configuration
 * file and then streaming each other backed-up file into the restore target. MainRestoreOperations
 * copies the config entry to a temporary file, converting it through its treatment when it has
 * one. It loads that file into memory and hands it, with the restore parameters, to a VMware
 * restore provider. After the provider is prepared, each remaining file goes through a data
 * transfer provider that writes into a stream supplied by the restore provider, while the
 * controller polls progress once a second. Once preparation has been attempted, the provider is
 * released in a finally block and told whether every file succeeded.
 */
#region Using Directives

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BaseFileOperations;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Data.Credentials;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Providers.V6DT;
using Lannoto.Resources.Strings;
using FileOp = Lannoto.Base.IO.FileOp;
using Paths = Lannoto.Base.IO.Paths;

#endregion

namespace Lannoto.Providers.Controllers.V6LocalControllers
{
    [Obsolete("It is part of old V6 which is still supported. Should not be used in future code")]
    public class V6VmwareRestoreController : V6BaseRestoreController
    {
        /// <summary>
        /// Passes all dependencies to the base restore controller and keeps no state of its own.
        /// </summary>
        public V6VmwareRestoreController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
        }

        protected override void MainRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Main restore operations...", null);

            //Get config file
            var status = false;

            // First throws if no entry carries the config key, so the restore fails before any
            // provider is created.
            BackupFile configFile = RestoreFileList.First(file => file.Key == FileAndFolderNames.ConfigPath);
            // Declared outside the using block so the file loop and the finally block below can
            // reach it.
            IVmwareRestoreProvider provider;
            using (var configData = new MemoryStream())
            {
                Log(MethodBase.GetCurrentMethod().Name, "Getting config file...", null);
                // Each temporary name gets a fresh GUID suffix, so the two files do not collide
                // with each other or with leftovers in the same folder.
                var temporaryFile = Paths.Combine(TemporaryFolderProvider.FolderPath, FileAndFolderNames.ConfigFile + Guid.NewGuid().ToString());
                var tempTransformed = Paths.Combine(TemporaryFolderProvider.FolderPath, FileAndFolderNames.ConfigFile + Guid.NewGuid().ToString());
                Log(MethodBase.GetCurrentMethod().Name, "Copying: " + configFile + " to: " + temporaryFile, null);
                // The config lives at VmBackupFolder / DirectoryIdentifier / file name inside the
                // backup.
                string copyFrom = Paths.CombineMultiple(VmBackupFolder, configFile.DirectoryIdentifier, configFile.ToString());

                // Either branch leaves a readable config in temporaryFile: treated files are
                // copied raw to tempTransformed and then converted with the job password,
                // untreated ones are copied straight across.
                if (configFile.Treatment != Treatment.TreatmentType.NotProcessed)
                {
                    FileOp.SafeCopy(copyFrom, tempTransformed);
                    new ExpressTransferProvider().Copy(tempTransformed, temporaryFile, true, configFile.Treatment, this.Password, this.Logger);
                }
                else
                {
                    // just upload the raw file
                    FileOp.SafeCopy(copyFrom, temporaryFile);
                }
                
                Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...", null);
                using (var tempConfigFileStream = new AltFileStream(temporaryFile, AltFileStream.OpenMode.ReadOnly))
                {
                    // The buffer is sized to the whole file, so the config is held in memory in
                    // one piece before the provider is built.
                    byte[] buffer = new byte[tempConfigFileStream.Length];
                    tempConfigFileStream.Read(buffer, 0, (int)tempConfigFileStream.Length);
                    configData.Write(buffer, 0, (int)tempConfigFileStream.Length);

                    // Besides the in-memory config, the provider receives the backup file names of
                    // every history entry that is neither excluded nor the config itself.
                    IConfigurationProvider configurationProvider = ProviderFactory.DedupProvider.CreateConfigurationProvider(ProviderFactory.ProfileFolderProvider, Logger);
                    //Target dedup store should always be local
                    provider = ProviderFactory.GetVmwareRestoreProvider(Logger, this.RestoreParameters.RestoreToHost,
                        this.RestoreParameters.NewRestoreVmName, configData, this.RestoreParameters.DisableNicCard, configurationProvider , this.RestoreParameters.DataStoreName,
                        BackupHistoryEntry.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList());
                }
                Log(MethodBase.GetCurrentMethod().Name, "Got provider", null);
            }

            // Abort is checked once more between building the provider and preparing the restore.
            CheckControllerAbort();

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Preparing restore...", null);
                bool nicCardWarning;
                // PrepareRestore reports through the out flag whether NIC settings produced a
                // warning; that is recorded as a Warning-severity message and the restore carries
                // on.
                provider.PrepareRestore(out nicCardWarning);

                if (nicCardWarning)
                {
                    var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Warning);
                    AddErrorMessage(errorMessage, false);
                }

                Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...", null);
                ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject, false);

                // The config entry is skipped because it was already used to build the provider.
                foreach (var backupFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    // Backup-side location of this file, used as the source path of the transfer
                    // descriptor.
                    string origJobPath = Paths.CombineMultiple(VmBackupFolder, backupFile.DirectoryIdentifier, backupFile.BackupFileName);

                    // The region opened here is closed in the finally block, so log regions stay
                    // balanced even when a file throws.
                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing restore of file: " + backupFile.SourceFilePath);
                    try
                    {

                        Log(MethodBase.GetCurrentMethod().Name, "Backup location = " + origJobPath, null);

                        // Progress restarts for each file: counters are zeroed, the file index
                        // advances by one, and a marquee is shown with abort disabled.
                        ProgressObject.Current = 0;
                        ProgressObject.Total = 0;
                        ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                        ProgressObject.FileCurrent++;
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = false;
                        ProgressObject.CurrentFilePath = backupFile.SourceFilePath;
                        ProgressObject.ShowingCurrentInBytes = false;
                        SetProgressObject(ProgressObject, false);

                        // getting the restore stream requires a vmware reservation call so need to tell vmware the time too..
                        Log(MethodBase.GetCurrentMethod().Name, "Obtaining restore stream", null);
                        // The stream is keyed by the backup file key and host OS and is disposed
                        // once this file finishes or fails.
                        using (Stream stream = provider.GetRestoreStream(backupFile.Key, Job.HostOperatingSystem))
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "Opened restore stream", null);
                            Log(MethodBase.GetCurrentMethod().Name, "Checking free space on datastore in case of thin provisioned disks", null);
                            // The datastore's free space is passed into the transfer descriptor.
                            var datastoreFreeSpace = ProviderFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(RestoreParameters.RestoreToHost, RestoreParameters.DataStoreName);
                            Log(MethodBase.GetCurrentMethod().Name, "Free space = " + datastoreFreeSpace, null);

                            // Minutes run 0 to 59, so -1 guarantees the first qualifying minute
                            // triggers a server-time call.
                            int minute = -1;
                            IPersistentTemporaryFolderProvider deltaTempFolderProvider = null;
                            // Only delta-type files get a persistent temporary folder; other files
                            // pass an empty folder path to the descriptor.
                            if (SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath))
                            {
                                deltaTempFolderProvider = ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp);
                            }

                            var dtProvider =
                                ProviderFactory.GetDataTransferProviderInstance(
                                    DataTransferDescriptor.GetRestoreDescriptor(origJobPath,
                                        stream,
                                        true,
                                        backupFile.VersionTimestamp,
                                        backupFile.Treatment,
                                        deltaTempFolderProvider == null ? "" : deltaTempFolderProvider.FolderPath, Password,
                                        Paths.Combine(VmBackupFolder, FileAndFolderNames.VerificationDatabase),
                                        false,
                                        this.RestoreParameters.RestoreWithChecksumVerifications,
                                        datastoreFreeSpace,
                                        null,
                                        ProviderFactory.PathTimestampProvider,
                                        Logger));

                            // Progress arrives both through this event and through polling; both
                            // paths feed CommonDtProgressHandler.
                            dtProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;

                            // The loop below polls for the outcome, so this call starts the
                            // transfer rather than being relied on to finish it.
                            dtProvider.ProcessFile(string.Empty);

                            BaseResult result;

                            do
                            {
                                // Every second the loop pushes progress, reads the result and
                                // checks for abort, until the result leaves InProgress.
                                Thread.Sleep(1000);
                                CommonDtProgressHandler(dtProvider.GetProgress());
                                result = dtProvider.GetResult();

                                // Example: at 10:20 the minute 20 is a multiple of 10 and differs
                                // from the stored value, so GetServerTime runs and minute becomes
                                // 20; later polls during 10:20 are skipped, and the next call
                                // comes at 10:30.
                                if (DateTime.Now.Minute % 10 == 0)
                                {
                                    if (DateTime.Now.Minute != minute)
                                    {
                                        minute = DateTime.Now.Minute;
                                        provider.GetServerTime();
                                    }
                                }
                                CheckControllerAbort();

                            }
                            while (result == BaseResult.InProgress);

                            // Detached before the result is evaluated, so this transfer provider
                            // stops feeding progress once its file is done.
                            dtProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                            // Success removes the delta temporary folder; Failure rethrows the
                            // transfer's own exception, Abort becomes a cancellation, and any
                            // other value is treated as out of range. Every throw skips the
                            // remaining files and reaches the release below with status false.
                            switch (result)
                            {
                                case BaseResult.Success:
                                    if (deltaTempFolderProvider != null)
                                    {
                                        deltaTempFolderProvider.Delete();
                                    }
                                    break;
                                case BaseResult.Failure:
                                    throw dtProvider.GetException();
                                case BaseResult.Abort:
                                    throw new OperationCanceledException();
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                        }
                    }
                    finally
                    {
                        Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                    }
                }

                //If we reach here, it means all files have been restored - set successful restored id        
                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = provider.GetRestoredVirtualMachineId();

                // Reached only after every file and the restored VM id have been handled; the cast
                // above throws if the retrospective is not a RestoreRetrospective.
                status = true;
            }
            finally
            {
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore", null);
                    // The provider is told whether the whole restore succeeded.
                    provider.ReleaseRestore(status);
                    Log(MethodBase.GetCurrentMethod().Name, "Done", null);
                }
                catch (Exception ex)
                {
                    // A release error is rethrown only after an otherwise successful restore;
                    // after a failure it is only logged, so the exception from the try block is
                    // not replaced.
                    if (status)
                    {
                        throw;
                    }

                    //Don't raise the exception an action is canceled.
                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", ex);
                }
            }
        }

        /// <summary>
        /// Forwards event progress to the same handler the polling loop uses, ignoring events that
        /// carry no progress.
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
