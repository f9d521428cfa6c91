/*
 * Restores a VMware virtual machine from an offsite backup server. GetConfigFile pulls the
 * session's configuration file into a temporary file, decrypting and decompressing it, and builds
 * the VMware restore provider from its bytes. RestoreFiles needs that provider first: it prepares
 * the restore, then streams each remaining session file through a data transfer provider into a
 * stream the VMware provider supplies. Every transfer is polled once a second for progress,
 * result, abort, pause and throttle. The restore is always released at the end, told whether every
 * file finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Backup;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.BackupServer;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Treatment;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.OperationResults;
using Lannoto.Contracts.Data.OperationSettings.Backup;
using Lannoto.Contracts.Data.Virtual;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Data.Common;
using Lannoto.Contracts.OffsiteServer.Data.Responses;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5.OffsiteControllers
{
    public class VmwareOffsiteRestoreController : BaseOffsiteRestoreController
    {
        /// <summary>
        /// Assigned only by GetConfigFile; RestoreFiles calls GetConfigFile before any use, so it
        /// is never read while unset on that path.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;

        public VmwareOffsiteRestoreController(Job job, IProviderFactory providerFactory,
            IBackupServerProviderFactory serverProviderFactory,
            Contracts.Interfaces.Logging.ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, serverProviderFactory, logProvider, remote, remoteInvokerAddress)
        {
        }


        /// <summary>
        /// Throws if the transfer fails or is aborted, so the provider field is assigned only after
        /// a successful pull.
        /// </summary>
        private void GetConfigFile()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            // First throws InvalidOperationException when the session has no file with the
            // configuration key, which ends the restore before anything is prepared.
            var configFile = SessionVm.Files.First(file => file.Key == FileAndFolderNames.ConfigPath);

            //Pull Restore file from backup server
            var dataTransferWcfOptions = new DataTransferProperties.WcfOptions()
            {
                ServerSide = false,
                ServerBackupLocation = ServerBackupLocation,
                PushToClient = null,
                WanConnectionDetails = ConnectionDetails,
                SessionId = SessionId,
                VmId = SessionVm.ID,
                FileId = configFile.ID
            };

            // A new Guid is appended to the file name so that repeated restores using the same
            // temporary folder write to distinct files.
            var restoreFilePath = Paths.Combine(TemporaryFolderProvider.FolderPath,
                FileAndFolderNames.ConfigFile + Guid.NewGuid());

            // The config pull uses a file path rather than a stream; its delta flag is false and
            // it has no checksum verification.
            var restoreFileTransferDesc = DataTransferDescriptor.GetRestoreDescriptor("",
                restoreFilePath, false, SessionVm.VersionTimeStamp,
                TreatmentType.Decrypt | TreatmentType.Decompress, "", DecryptionKey, "", false, false,
                dataTransferWcfOptions, ProviderFactory.PathTimestampProvider, Logger);

            var restoreFileTransferProvider =
                ProviderFactory.GetDataTransferProviderInstance(restoreFileTransferDesc);
            restoreFileTransferProvider.ProcessFile(methodName);
            BaseResult restoreFilePullProviderResult;
            // Sleeps before each check, so even an instant transfer costs at least one second; the
            // loop ends on the first result other than InProgress.
            do
            {
                Thread.Sleep(1000);
                restoreFilePullProviderResult =
                    restoreFileTransferProvider.GetResult();
            } while (restoreFilePullProviderResult ==
                     BaseResult.InProgress);
            // Any result besides Succeeded, Failed or Aborted is treated as out of range rather
            // than ignored.
            switch (restoreFilePullProviderResult)
            {
                case BaseResult.Failed:
                    throw restoreFileTransferProvider.GetException();
                case BaseResult.Aborted:
                    throw new OperationCanceledException();
                case BaseResult.Succeeded:
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");
                        // The whole temporary config file is read into memory and copied into the
                        // stream passed to the provider factory.
                        using (var aFile = new AltFileStream(restoreFilePath, AltFileStream.OpenMode.Open))
                        {
                            var buffer = new Byte[aFile.Length];
                            aFile.Read(buffer, 0, (int)aFile.Length);
                            memoryStream.Write(buffer, 0, (int)aFile.Length);                        
                            // The provider is given every non-config file name without its
                            // timestamp, the same set RestoreFiles later transfers.
                            vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger,
                                OffsiteRestoreParameters.RestoreToHost, RestoredVirtualMachine.VirtualMachineName,
                                memoryStream, OffsiteRestoreParameters.DisableNicCard,
                                OffsiteRestoreParameters.DataStoreName,
                                SessionVm.Files.Where(f => f.Key != FileAndFolderNames.ConfigPath)
                                .Select(f => f.FileNameWithoutTimestamp)
                                .ToList());
                        }
                        Log(MethodBase.GetCurrentMethod().Name, "Got provider");
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// No platform-specific steps are performed for this restore type.
        /// </summary>
        protected override void PlatformSpecificCalls()
        {
        }

        protected override void RestoreFiles()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Entered RestoreFiles...");

            // Called outside the try below, so if the config pull fails or the abort check throws,
            // ReleaseRestore is never called, because no restore was prepared.
            GetConfigFile();

            CheckControllerAbort();

            // this is a safety - only goes true once theres no error in processing the config, and as soon as we leave the method it calls release anyway
            bool safeToReleaseRestore = false;
            try
            {
                Log(methodName, "Preparing restore...");
                bool bisNetworkDisabled;
                // The out flag reports that the network card was disabled on the restored machine;
                // that case adds a warning, not an error, so the restore continues.
                vmwareRestoreProvider.PrepareRestore(out bisNetworkDisabled);
                if (bisNetworkDisabled)
                {
                    ErrorMessage nicWarning = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID,
                        ErrorMessageOperationType.Restore, ErrorMessageSeverity.Warning, false);
                    AddErrorMessage(nicWarning);
                }


                // Starts at -1, a value no clock minute can equal, so the first minute divisible
                // by ten triggers a check-in. It is shared across all files: a poll at 14:20 calls
                // GetServerTime once, later polls during 14:20 skip it, and the next call comes at
                // 14:30.
                int lastTimeCheckedInSinceController = -1;

                Log(methodName, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                ProgressObject.Total = 0;
                // The config file is excluded from the total because it was already handled by
                // GetConfigFile; FileCurrent is incremented before each transfer, so progress
                // reads 1 of N for the first file.
                ProgressObject.FileTotal =
                    SessionVm.Files.Count(file => file.Key != FileAndFolderNames.ConfigPath);
                SetProgressObject(ProgressObject, false);

                // Go through all required files to perform the required restore
                foreach (SessionVmFile serverFile in
                    SessionVm.Files.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    CheckControllerAbort();

                    Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName),
                        "Processing restore of file: " + serverFile.LocalBackupFilePath);
                    try
                    {
                        Log(methodName, "Backup location = " + serverFile.FileNameWithoutTimestamp);

                        // Update progress
                        ProgressObject.FileCurrent++;
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = true;
                        ProgressObject.CurrentFilePath = serverFile.LocalBackupFilePath;
                        ProgressObject.ShowingCurrentInBytes = false;
                        SetProgressObject(ProgressObject, false);

                        // Pull the stream
                        using (Stream fileStream =
                            vmwareRestoreProvider.GetRestoreStream(serverFile.Key, Job.HostOperatingSystem))
                        {
                            Log(MethodBase.GetCurrentMethod().Name,
                                "Checking free space on datastore in case of thin provisioned disks");
                            // The datastore's free space is read once per file and passed into the
                            // transfer descriptor, so each file sees the space left after earlier
                            // files.
                            long dataStoreFreeSpace = ProviderFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(
                                OffsiteRestoreParameters.RestoreToHost,
                                OffsiteRestoreParameters.DataStoreName);
                            Log(MethodBase.GetCurrentMethod().Name, "Free space = " + dataStoreFreeSpace);

                            // Transfer the stream
                            var dtWcfOptions = new DataTransferProperties.WcfOptions()
                            {
                                ServerSide = false,
                                ServerBackupLocation = ServerBackupLocation,
                                PushToClient = null,
                                WanConnectionDetails = ConnectionDetails,
                                SessionId = SessionId,
                                VmId = SessionVm.ID,
                                FileId = serverFile.ID
                            };


                            // A persistent temporary folder is created only for file types
                            // SourceFileTypes classes as deltas; for other files the folder stays
                            // null and an empty path goes into the descriptor.
                            var tempFolder = (SourceFileTypes.IsFileDeltaType(serverFile.OriginalFilePath)
                                ? ProviderFactory.GetIPersistentTempFolderProvider(Logger,
                                    FileAndFolderNames.DataTransferTemp, "")
                                : null) as IPersistentTemporaryFolderProvider;
                            var restoreDescriptor = DataTransferDescriptor.GetRestoreDescriptor("", fileStream,
                                SourceFileTypes.IsFileDeltaType(serverFile.OriginalFilePath), SessionVm.VersionTimeStamp,
                                TreatmentType.Decrypt | TreatmentType.Decompress,
                                tempFolder == null ? "" : tempFolder.FolderPath, DecryptionKey, "", false,
                                OffsiteRestoreParameters.RestoreWithChecksumVerifications, dataStoreFreeSpace,
                                dtWcfOptions, ProviderFactory.PathTimestampProvider, Logger);

                            var dataTransferProvider = ProviderFactory.GetDataTransferProviderInstance(restoreDescriptor);
                            // Progress arrives both through this event and through the GetProgress
                            // call in the polling loop, and both go to CommonDtProgressHandler.
                            dataTransferProvider.DataTransferProgressEvent +=
                                dtProvider_DataTransferProgressEvent;
                            dataTransferProvider.ProcessFile(methodName);

                            BaseResult providerResult;
                            do
                            {
                                Thread.Sleep(1000);
                                CommonDtProgressHandler(dataTransferProvider.GetProgress());
                                providerResult = dataTransferProvider.GetResult();

                                // Checking in with the server every 10 minutes
                                if (DateTime.Now.Minute%10 == 0)
                                {
                                    // Prevents repeated check-ins within the same minute, since
                                    // the loop polls about sixty times a minute.
                                    if (DateTime.Now.Minute != lastTimeCheckedInSinceController)
                                    {
                                        lastTimeCheckedInSinceController = DateTime.Now.Minute;
                                        vmwareRestoreProvider.GetServerTime();
                                    }
                                }

                                // Runs after the result is read, so the abort, pause and throttle
                                // checks still run once after the final result.
                                CheckAbortPauseThrottle(dataTransferProvider);
                            } while (providerResult == BaseResult.InProgress);

                            dataTransferProvider.DataTransferProgressEvent -=
                                dtProvider_DataTransferProgressEvent;
                            // A failure or abort on any file throws out of the loop, leaving the
                            // release flag false for the finally block.
                            switch (providerResult)
                            {
                                case BaseResult.Succeeded:
                                    // Remove provider temporary SANFS Folder
                                    if (tempFolder != null)
                                    {
                                        // The temporary folder is deleted only after a successful
                                        // transfer; on failure or abort the exception leaves it in
                                        // place.
                                        tempFolder.Delete();
                                    }
                                    break;
                                case BaseResult.Failed:
                                    throw dataTransferProvider.GetException();
                                case BaseResult.Aborted:
                                    throw new OperationCanceledException();
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                        }
                    }
                    finally
                    {
                        Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "");
                        // end the region
                    }
                }

                // Reached only when every non-config file transferred successfully, so
                // ReleaseRestore receives true only for a complete restore.
                safeToReleaseRestore = true;
            }
            finally
            {
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    vmwareRestoreProvider.ReleaseRestore(safeToReleaseRestore);
                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception e)
                {
                    // If 'safe to release' is true, all files were restored, so a failure on release is
                    // the only error and is rethrown here.
                    if (safeToReleaseRestore)
                    {
                        throw;
                    }

                    // When the restore already failed, the release error is only logged and
                    // swallowed so that the original exception keeps propagating.
                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", e);
                    // don't rethrow - we don't care if the error is with releasing the restore because we already failed so this is an additional failure that we need to log but don't want to report.
                }
            }
        }

        /// <summary>
        /// Forwards event-based progress to the same handler the polling loop uses.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            // only non-null dtProgress could be handled at the moment
            if (e.DataTransferProgress != null)
                CommonDtProgressHandler(e.DataTransferProgress);
        }
    }
}
