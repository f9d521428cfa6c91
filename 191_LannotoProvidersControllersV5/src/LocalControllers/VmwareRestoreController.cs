/*
 * Restores a VMware virtual machine from a backup folder. It finds the config entry in
 * RestoreFileList and copies it to a temporary path, decoding it through ExpressTransferProvider
 * when the entry carries a treatment. It then reads the copy into memory and asks the provider
 * factory for an IVmwareRestoreProvider built from it. The provider prepares the restore, and each
 * remaining file is pushed into a stream the provider opens for it, by a data transfer provider
 * polled once a second. Once the try block is entered, ReleaseRestore runs whether or not every
 * file and the restored machine id were handled.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.DataTransfer;
using Lannoto.Resources.Strings;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.ControllersV5.LocalControllers
{
    public class VmwareRestoreController : BaseRestoreController
    {
        /// <summary>
        /// All arguments go unchanged to BaseRestoreController.
        /// </summary>
        public VmwareRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logger, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logger, remote, remoteInvokerAddress)
        { }
        /// <summary>
        /// The order matters: the provider is built from the config before PrepareRestore,
        /// PrepareRestore runs before any restore stream is opened, and ReleaseRestore comes last
        /// in the finally block.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            this.Log(MethodBase.GetCurrentMethod().Name, "Main restore operations...");
            // Read in the finally block; it becomes true only after every file is transferred and
            // the restored machine id is stored, and it decides whether a failure in
            // ReleaseRestore is rethrown or only logged.
            bool restoreCompletedSuccessfully = false;

            // LINQ First throws InvalidOperationException if no entry has the ConfigPath key, so
            // the whole restore fails before anything is prepared.
            BackupFile configFile = this.RestoreFileList.First(file => file.Key == FileAndFolderNames.ConfigPath);
            IVmwareRestoreProvider vmwareRestoreProvider;

            // This stream lives only until the end of this block, which closes before
            // PrepareRestore is called.
            using (MemoryStream configFileStream = new MemoryStream())
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Getting config file...");
                // Each path gets its own GUID suffix, so the intermediary copy and the final
                // config never share a name in the temporary folder.
                string configFilePath = Paths.Combine(this.TemporaryFolderProvider.FolderPath, FileAndFolderNames.ConfigFile + Guid.NewGuid().ToString());
                string configFilePathIntermediary = (Paths.Combine(this.TemporaryFolderProvider.FolderPath, FileAndFolderNames.ConfigFile + Guid.NewGuid().ToString()));

                this.Log(MethodBase.GetCurrentMethod().Name, "Copying: " + configFile + " to: " + configFilePath);
                // The config source path uses the entry's string form as its file name, whereas
                // the data files below use BackupFileName.
                string configFileSourcePath = Paths.CombineMultiple(this.VmBackupFolder, configFile.DirectoryIdentifier, configFile.ToString());
                // NativeNoTreatment means the file was stored as is and can be copied straight
                // through. Any other treatment is first copied raw to the intermediary path, then
                // transformed by ExpressTransferProvider using that treatment and the job
                // password.
                if (configFile.Treatment != Treatment.TreatmentType.NativeNoTreatment)
                {
                    FileOp.SafeCopy(configFileSourcePath, configFilePathIntermediary, false);
                    new ExpressTransferProvider().Copy(configFilePathIntermediary, configFilePath, true, configFile.Treatment, this.Password, this.Logger);
                }
                else
                {
                    FileOp.SafeCopy(configFileSourcePath, configFilePath);
                }

                this.Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");

                using (AltFileStream configFileAltStream = new AltFileStream(configFilePath, AltFileStream.OpenMode.ReadOnly))
                {
                    // Length is cast to int, so the whole config is handled in one buffer filled
                    // by a single Read call.
                    byte[] buffer = new byte[configFileAltStream.Length];

                    configFileAltStream.Read(buffer, 0, (int)configFileAltStream.Length);

                    configFileStream.Write(buffer, 0, (int)configFileAltStream.Length);

                    // The list given to the provider holds the backup file names of every history
                    // entry that is neither excluded nor the config itself.
                    vmwareRestoreProvider = this.ProviderFactory.GetVmwareRestoreProvider(
                        this.Logger,
                        this.RestoreParameters.RestoreToHost,
                        this.RestoreParameters.NewRestoreVmName,
                        configFileStream,
                        this.RestoreParameters.DisableNicCard,
                        this.RestoreParameters.DataStoreName,
                        this.BackupHistoryEntry.Files.Where(
                            f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList());
                }

                this.Log(MethodBase.GetCurrentMethod().Name, "Got provider");
            }

            // An abort raised here leaves before the try block, so ReleaseRestore is not reached
            // for it.
            this.CheckControllerAbort();

            try
            {
                this.Log(MethodBase.GetCurrentMethod().Name, "Preparing restore...");
                bool nicSettingForced;
                // The out flag reports whether the provider had to force the NIC setting.
                vmwareRestoreProvider.PrepareRestore(out nicSettingForced);

                // A forced NIC setting does not stop the restore; it is only recorded on the job
                // as a Warning-severity restoration message.
                if (nicSettingForced)
                {
                    //log an error message.

                    ErrorMessage warningErrorMessage = Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), this.Job.ID, ErrorMessageOperationType.Restoration, ErrorMessageSeverity.Warning, false);
                    this.AddErrorMessage(warningErrorMessage);
                }

                this.Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");

                this.ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                this.ProgressObject.Total = 0;
                this.SetProgressObject(this.ProgressObject, false);

                // The config entry is skipped because it was already consumed to build the
                // provider.
                foreach (BackupFile backupFile in this.RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    #region Process 1 file

                    string backupLocation = Paths.CombineMultiple(this.VmBackupFolder, backupFile.DirectoryIdentifier, backupFile.BackupFileName);
                    // StartRegion is paired with the EndRegion in the finally below, so log
                    // regions stay balanced even when a file throws.
                    this.Logger.StartRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing restore of file: " + backupFile.SourceFilePath);

                    try
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "Backup location = " + backupLocation);

                        // Per-file reset: byte counters go to zero, a marquee is shown and abort
                        // is disabled in the progress UI, and FileCurrent advances by one, so the
                        // third file processed shows one more than the second.
                        this.ProgressObject.Current = 0;
                        this.ProgressObject.Total = 0;
                        this.ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                        this.ProgressObject.FileCurrent = this.ProgressObject.FileCurrent + 1;
                        this.ProgressObject.ShowMarquee = true;
                        this.ProgressObject.AllowAbort = false;
                        this.ProgressObject.CurrentFilePath = backupFile.SourceFilePath;
                        this.ProgressObject.ShowingCurrentInBytes = false;
                        this.SetProgressObject(this.ProgressObject, false);

                        this.Log(MethodBase.GetCurrentMethod().Name, "Obtaining restore stream");

                        // The provider opens the target stream by the file's key; the stream is
                        // disposed once its transfer has finished or thrown.
                        using (Stream restoreStream = vmwareRestoreProvider.GetRestoreStream(backupFile.Key, this.Job.HostOperatingSystem))
                        {
                            this.Log(MethodBase.GetCurrentMethod().Name, "Opened restore stream");

                            this.Log(MethodBase.GetCurrentMethod().Name, "Checking free space on datastore in case of thin provisioned disks");
                            // The datastore's free space is handed to the transfer descriptor,
                            // which matters for thin provisioned disks that grow as they are
                            // written.
                            long freespace = this.ProviderFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(this.RestoreParameters.RestoreToHost, this.RestoreParameters.DataStoreName);
                            this.Log(MethodBase.GetCurrentMethod().Name, "Free space = " + freespace);

                            // Starting at -1 guarantees the first poll in a minute divisible by
                            // ten triggers the server time call.
                            int minute = -1;
                            // Only delta-type sources get a persistent temporary folder; for
                            // others it stays null and the descriptor receives an empty folder
                            // path.
                            IPersistentTemporaryFolderProvider persistentDataTransferTempFolder = SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath) ? this.ProviderFactory.GetIPersistentTempFolderProvider(this.Logger, FileAndFolderNames.DataTransferTemp, "") : null;
                            DataTransferDescriptor dataTransferDescriptor = DataTransferDescriptor.GetRestoreDescriptor(backupLocation, restoreStream, true, backupFile.VersionTimestamp, backupFile.Treatment, persistentDataTransferTempFolder == null ? "" : persistentDataTransferTempFolder.FolderPath, this.Password, Base.IO.Paths.Combine(this.VmBackupFolder, FileAndFolderNames.VerificationDatabase), false, this.RestoreParameters.RestoreWithChecksumVerifications, freespace, null, this.ProviderFactory.PathTimestampProvider, this.Logger);
                            IDataTransferProvider dataTransferProvider = this.ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptor);
                            dataTransferProvider.DataTransferProgressEvent += new EventHandler<DataTransferProgressEventArgs>(this.dtProvider_DataTransferProgressEvent);

                            // ProcessFile starts the transfer; completion is detected only through
                            // the polling loop that follows.
                            dataTransferProvider.ProcessFile("");
                            BaseResult dataTransferProviderResult;
                            // Every second the loop forwards progress, reads the result and
                            // honours abort, pause and throttle requests. When the clock minute is
                            // a multiple of ten, GetServerTime is called once for that minute: at
                            // 10:20 the first poll calls it and sets minute to 20, later polls in
                            // that minute skip it, and 10:30 calls it again.
                            do
                            {
                                System.Threading.Thread.Sleep(1000);

                                this.CommonDtProgressHandler(dataTransferProvider.GetProgress());
                                dataTransferProviderResult = dataTransferProvider.GetResult();

                                if (DateTime.Now.Minute % 10 == 0)
                                {
                                    if (DateTime.Now.Minute != minute)
                                    {
                                        minute = DateTime.Now.Minute;
                                        vmwareRestoreProvider.GetServerTime();
                                    }
                                }
                                this.CheckAbortPauseThrottle(dataTransferProvider);
                            }
                            while (dataTransferProviderResult == BaseResult.InProgress);

                            // Removing a freshly created delegate works because delegates bound to
                            // the same target and method compare equal.
                            dataTransferProvider.DataTransferProgressEvent -= new EventHandler<DataTransferProgressEventArgs>(this.dtProvider_DataTransferProgressEvent);

                            // Only Success continues to the next file, deleting the delta temp
                            // folder first. Error rethrows the provider's exception, Aborted
                            // becomes OperationCanceledException, and any other result becomes
                            // ArgumentOutOfRangeException; each of these skips the remaining files
                            // and reaches the outer finally with the success flag still false.
                            switch (dataTransferProviderResult)
                            {
                                case BaseResult.Success:
                                    if (persistentDataTransferTempFolder != null) persistentDataTransferTempFolder.Delete();
                                    break;
                                case BaseResult.Error:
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
                        this.Logger.EndRegion(this.Logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "");
                    }

                    #endregion
                }



                ((Lannoto.Contracts.Data.Jobs.OperationRetrospective.RestoreRetrospective)this.Job.OperationRetrospective).RestoredVirtualMachineSystemId = vmwareRestoreProvider.GetRestoredVirtualMachineId();

                restoreCompletedSuccessfully = true;
            }
            finally
            {
                // A throw inside a finally block replaces any exception already in flight. Release
                // errors are therefore rethrown only after a successful restore, and otherwise
                // only logged, so the original failure keeps propagating.
                try
                {
                    this.Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    vmwareRestoreProvider.ReleaseRestore(restoreCompletedSuccessfully);
                    this.Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception caught)
                {
                    if (restoreCompletedSuccessfully)
                    {
                        throw;
                    }
                    else
                    {
                        this.Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", caught);
                    }
                }
            }
        }


        /// <summary>
        /// Pushed progress events go through the same CommonDtProgressHandler as the polling loop;
        /// events without a progress payload are ignored.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                this.CommonDtProgressHandler(e.DataTransferProgress);
            }
        }

    }
}
