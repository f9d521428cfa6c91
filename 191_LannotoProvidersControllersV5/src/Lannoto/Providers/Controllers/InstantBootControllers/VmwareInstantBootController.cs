/*
 * Runs an instant boot of a backed-up VMware virtual machine in three fixed phases. It copies the
 * backup's config file to a temporary path, loads it into memory and uses it to get a restore
 * provider. For each disk, it gets a restore stream, registers that stream with the instant boot
 * session and drives a data transfer from the backup into it, polling about once a second. Only
 * after every disk has been transferred does it ask the session to merge each disk, polling merge
 * progress. The restore provider is always released in a finally block, and the success flag
 * decides whether a release failure is rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Compatibility.Job.For3650;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Operations;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.DataTransfer;
using Lannoto.Resources.Strings;
using Vsphere.Lannoto.SubAgent.Proxy;
using Lannoto.Providers.Controllers.DataTransferTaskProviders;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Providers.ControllersV5.InstantBootControllers;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.Controllers.InstantBootControllers
{
    /// <summary>
    /// Overrides only MainRestoreOperations and relies on state supplied by the base controller:
    /// RestoreFileList, InstantBootParams, ProviderFactory, ProgressObject, VmBackupFolder,
    /// Password and the abort helpers.
    /// </summary>
    public class VmwareInstantBootController : BaseInstantBootController
    {
        /// <summary>
        /// Forwards every argument to the base controller unchanged; remoteInvokerAddress defaults
        /// to an empty string.
        /// </summary>
        public VmwareInstantBootController(
            Lannoto.Contracts.Data.Jobs.Job job,
            IProviderFactory providerFactory,
            ILogProvider logger,
            bool remote,
            string remoteInvokerAddress = "")
            : base(job, providerFactory, logger, remote, remoteInvokerAddress)
        {
        }

        /// <summary>
        /// The order matters: the restore provider comes from the config, disks are transferred one
        /// by one, and merging starts only after every transfer loop has finished without throwing.
        /// Any exception leaves the method after the finally block has released the restorer.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Main instant boot operations...");

            // Becomes true only after every merge has finished and the restored VM id has been
            // recorded. It is passed to ReleaseRestore and decides whether a release error is
            // rethrown or only logged.
            bool restoreWasSuccessful = false;
            
            // First throws InvalidOperationException when RestoreFileList has no entry whose key
            // is ConfigPath, so a missing config stops the restore before anything else happens.
            var configFile = RestoreFileList.First(file => file.Key == FileAndFolderNames.ConfigPath);
            IVmwareRestoreProvider restorer;

            using (var configStream = new MemoryStream())
            {
                Log(MethodBase.GetCurrentMethod().Name, "Getting config file...");
                // Each temporary path gets its own Guid suffix, so the two copies never overwrite
                // each other or an earlier file in the same folder.
                var transferConfigPath = Paths.Combine(TemporaryFolderProvider.FolderPath, FileAndFolderNames.ConfigFile + Guid.NewGuid());
                var backupConfigPath = Paths.Combine(TemporaryFolderProvider.FolderPath, FileAndFolderNames.ConfigFile + Guid.NewGuid());

                Log(MethodBase.GetCurrentMethod().Name, "Copying: " + configFile + " to: " + transferConfigPath);

                // The backup-side path joins the VM backup folder, the entry's directory
                // identifier and the entry's ToString() value, not its BackupFileName.
                var backupConfigFilePath = Paths.CombineMultiple(VmBackupFolder, configFile.DirectoryIdentifier, configFile.ToString());

                // For an entry that is not Compressed, the raw file goes to backupConfigPath
                // first, and ExpressTransferProvider then writes it to transferConfigPath,
                // applying the entry's Treatment and Password. A Compressed entry is copied
                // straight to transferConfigPath. Either way, transferConfigPath is the file that
                // is read next.
                if (configFile.Treatment != Contracts.Data.DataTransfer.Treatment.TreatmentType.Compressed)
                {
                    FileOp.SafeCopy(
                        backupConfigFilePath,
                        backupConfigPath);
                    new ExpressTransferProvider().Copy(backupConfigPath, transferConfigPath, true, configFile.Treatment, Password, Logger);
                }
                else
                {
                    FileOp.SafeCopy(backupConfigFilePath, transferConfigPath);
                }

                Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");

                using (var configFileTransferStream = new AltFileStream(transferConfigPath, AltFileStream.OpenMode.Read))
                {
                    // The whole file is read into one buffer sized to its length. The int casts
                    // limit this to files under 2 GB.
                    var buffer = new byte[configFileTransferStream.Length];
                    configFileTransferStream.Read(buffer, 0, (int)configFileTransferStream.Length);
                    configStream.Write(buffer, 0, (int)configFileTransferStream.Length);
                    // The memory stream is rewound so the provider reads the config from its
                    // start.
                    configStream.Position = 0;
                    configStream.Position = 0;

                    // The provider gets the target host, new VM name, config stream, NIC flag and
                    // datastore name. It also gets the backup file names of every non-excluded,
                    // non-config entry, taken from BackupHistoryEntry.Files rather than
                    // RestoreFileList.
                    restorer = ProviderFactory.GetVmwareRestoreProvider(
                        Logger,
                        InstantBootParams.RestoreToHost,
                        InstantBootParams.NewRestoreVmName,
                        configStream,
                        InstantBootParams.DisableNicCard,
                        InstantBootParams.DataStoreName,
                        BackupHistoryEntry.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList());


                }
                Log(MethodBase.GetCurrentMethod().Name, "Got provider");
            }

            CheckControllerAbort();

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Preparing restore...");
                bool cpuCheckFailed;
                // A failed CPU check is not fatal: it is recorded as an error message on the job
                // and the restore continues.
                restorer.PrepareRestore(out cpuCheckFailed);
                if (cpuCheckFailed)
                {
                    var m = Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"),
                                                                               Job.ID,
                                                                               ErrorMessageOperationType.ControllerRestore);
                    AddErrorMessage(m);
                }


                Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                ProgressObject.Total = 0;
                SetProgressObject(ProgressObject);

                // Walks every restore entry except the config, in RestoreFileList order; the same
                // filter is reused for the merge loop and the merge file count.
                foreach (var file in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    string fileBackupPath = Paths.CombineMultiple(VmBackupFolder, file.DirectoryIdentifier, file.BackupFileName);

                    Logger.StartRegion(
                            Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                            "Processing restore of file: " + file.SourceFilePath);
                    try
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Backup location = " + fileBackupPath);

                        // During the transfer the progress shows a marquee with no byte counts,
                        // and abort is disabled. FileCurrent goes up by one per disk.
                        ProgressObject.Current = 0;
                        ProgressObject.Total = 0;
                        ProgressObject.CurrentSubOperationCode = "RESTORINGDATA";
                        ProgressObject.FileCurrent++;
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = false;
                        ProgressObject.CurrentFilePath = file.SourceFilePath;
                        ProgressObject.ShowingCurrentInBytes = false;
                        SetProgressObject(ProgressObject);

                        Log(MethodBase.GetCurrentMethod().Name, "Obtaining restore stream");

                        // The restore stream is keyed by the entry's Key and the job's host
                        // operating system.
                        var restoreStream = restorer.GetRestoreStream(file.Key, Job.HostOperatingSystem);

                        L("MainRestoreOperations", "adding restore stream to list of vddk streams");
                        ProviderFactory.InstantBootSessionProvider.AddVirtualDiskStream(InstantBootParams.InstantBootSessionId, restoreStream);

                        L("MainRestoreOperations", "reading disk key");
                        int diskKey = 0;
                        // Disk keys must be integers, for example "2000" becomes 2000. A
                        // non-numeric key fails the restore after the stream has already been
                        // added to the session.
                        if (!int.TryParse(file.Key, out diskKey))
                        {
                            L("MainRestoreOperations", "could not read disk key");
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_017");
                        }

                        L("MainRestoreOperations", "attaching restore stream to instant boot provider");
                        // The stream is attached to the session under the parsed disk key. The
                        // merge phase later uses the same key to find the disk.
                        ProviderFactory.InstantBootSessionProvider.AttachRestoreStream(
                            InstantBootParams.InstantBootSessionId,
                            diskKey,
                            restoreStream);
                        L("MainRestoreOperations", "restore stream attached successfully");

                        Log(MethodBase.GetCurrentMethod().Name, "Opened restore stream");

                        Log(MethodBase.GetCurrentMethod().Name, "Checking free space on datastore in case of thin provisioned disks");
                        // The datastore's free space is read once per disk and passed to the
                        // transfer descriptor.
                        var freeSpace = ProviderFactory.VSphereEnvironmentProvider.GetDatastoreFreeSpace(InstantBootParams.RestoreToHost, InstantBootParams.DataStoreName);
                        Log(MethodBase.GetCurrentMethod().Name, "Free space = " + freeSpace);

                        // A value of -1 means no server time has been read yet. Combined with the
                        // Minute % 10 test, it allows at most one GetServerTime call per
                        // qualifying minute. For example, the first poll at 14:20 calls it, later
                        // polls in minute 20 skip it, and the next call comes at 14:30.
                        int lastMinuteCheckedServerTime = -1;

                        //Don't need temp folder for empty vhd files
                        IPersistentTemporaryFolderProvider vhdTempStore;
                        // Only delta-type source files get a persistent temp folder. For other
                        // files it stays null, the descriptor receives an empty string, and there
                        // is nothing to delete afterwards.
                        vhdTempStore = SourceFileTypes.IsFileDeltaType(file.SourceFilePath)
                                           ? ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp)
                                           : null;

                        //Start the data transfer over this stream.
                        DataTransferDescriptor dtp = DataTransferDescriptor.GetRestoreDescriptor(fileBackupPath, restoreStream, true, file.VersionTimestamp, file.Treatment, (vhdTempStore == null) ? "" : vhdTempStore.FolderPath, Password, Paths.Combine(VmBackupFolder, FileAndFolderNames.VerificationDatabase), false, InstantBootParams.RestoreWithChecksumVerifications, freeSpace, pathTimestampProvider : ProviderFactory.PathTimestampProvider, logger : Logger);

                        // The descriptor links the backup file to the restore stream. It also
                        // carries the version timestamp, treatment, temp folder, password, the
                        // verification database in the backup folder, the checksum option and the
                        // free space.
                        var dataTransferProvider = ProviderFactory.GetDataTransferProviderInstance(dtp);

                        // The handler is subscribed before ProcessFile starts the transfer, so
                        // progress events raised during the transfer reach the progress object.
                        dataTransferProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;
                        dataTransferProvider.ProcessFile("");

                        BaseResult res;
                        // Once a second, the loop pushes progress, reads the result, may query the
                        // server time and lets CheckAbortPauseThrottle act. It ends as soon as the
                        // result is no longer Running.
                        do
                        {
                            Thread.Sleep(1000);

                            CommonDtProgressHandler(dataTransferProvider.GetProgress());

                            res = dataTransferProvider.GetResult();

                            //get the time from the restore destination
                            if (DateTime.Now.Minute%10 == 0)
                            {
                                if (DateTime.Now.Minute != lastMinuteCheckedServerTime)
                                {
                                    lastMinuteCheckedServerTime = DateTime.Now.Minute;
                                    var dtime = restorer.GetServerTime();
                                }
                            }

                            CheckAbortPauseThrottle(dataTransferProvider);
                        } while (res == BaseResult.Running);

                        dataTransferProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;


                        // Failed rethrows the provider's own exception and AbortRequested becomes
                        // OperationCanceledException. Success deletes the delta temp folder, and
                        // any other result throws ArgumentOutOfRangeException.
                        switch (res)
                        {
                            case BaseResult.Failed:
                                throw dataTransferProvider.GetException();
                            case BaseResult.Success:
                                if (vhdTempStore != null)
                                {
                                    vhdTempStore.Delete();
                                }
                                break;
                            case BaseResult.AbortRequested:
                                throw new OperationCanceledException();
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    finally
                    {
                        // Closes the log region opened for this file, even when the transfer
                        // throws.
                        Logger.EndRegion(
                            Logger.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                            "");
                    }
                }

                L("MainRestoreOperations", "starting merge");
                ProgressObject.CurrentSubOperationCode = "MERGING";
                ProgressObject.ShowMarquee = false;
                ProgressObject.Total = 0;
                // Total is fixed at 1,000,000 so the merge fraction can be shown as an integer.
                // Unlike during the transfer, abort is allowed while merging.
                ProgressObject.FileTotal = RestoreFileList.Count(file => file.Key != FileAndFolderNames.ConfigPath);
                ProgressObject.Total = 1000000;
                ProgressObject.FileCurrent = 0;
                ProgressObject.AllowAbort = true;
                ProgressObject.ShowingCurrentInBytes = false;

                foreach (var file in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    ProgressObject.FileCurrent++;
                    L("MainRestoreOperations", "merging disk {0} of {1} with key {2}", ProgressObject.FileCurrent, ProgressObject.FileTotal, file.Key);
                    ProgressObject.Current = 0;
                    SetProgressObject(ProgressObject);

                    L("MainRestoreOperations", "reading disk key");
                    int diskKey = 0;
                    if (!int.TryParse(file.Key, out diskKey))
                    {
                        L("MainRestoreOperations", "could not parse disk key");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_017");
                    }

                    L("MainRestoreOperations", "starting merge");
                    // The as cast gives null when MergeVm returns anything other than a
                    // DifferencingStream, which fails the restore with error 018.
                    var ibstream = ProviderFactory.InstantBootSessionProvider.MergeVm(InstantBootParams.InstantBootSessionId, diskKey) as DifferencingStream;
                    if (ibstream == null)
                    {
                        L("MainRestoreOperations", "could not start merge");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_018");
                    }

                    L("MainRestoreOperations", "merge in progress");
                    MergeProcessState currentmergestate;
                    int lastMinuteCheckedServerTime2 = -1;
                    // The loop checks for an abort before reading the merge state. An abort
                    // switches the progress to ABORTING and throws OperationCanceledException.
                    do
                    {
                        //get the time from the restore destination
                        if (DateTime.Now.Minute % 10 == 0)
                        {
                            if (DateTime.Now.Minute != lastMinuteCheckedServerTime2)
                            {
                                lastMinuteCheckedServerTime2 = DateTime.Now.Minute;
                                var dtime = restorer.GetServerTime();
                            }
                        }
                        
                        if (AbortPending)
                        {
                            L("MainRestoreOperations", "abort detected");
                            ProgressObject.CurrentSubOperationCode = "ABORTING";
                            ProgressObject.ShowMarquee = true;
                            ProgressObject.AllowAbort = false;
                            SetProgressObject(ProgressObject);
                            throw new OperationCanceledException();
                        }
                        // The state is read before the progress update and the one-second sleep,
                        // so the loop exits one sleep after the merge leaves InProgress.
                        currentmergestate = ibstream.MergeState;

                        // Scales the merge fraction to Total. For example, a progress of 0.375
                        // becomes 375000 of 1000000.
                        ProgressObject.Current = (long)(ibstream.MergeProgress() * 1000000);
                        SetProgressObject(ProgressObject);

                        Thread.Sleep(1000);
                    }
                    while (currentmergestate == MergeProcessState.InProgress);

                    // Error wraps the stream's MergeException. Any other state that is neither
                    // InProgress nor Finished also fails, but without an inner exception.
                    if (currentmergestate == MergeProcessState.Error)
                    {
                        var ex = ibstream.MergeException;
                        L("MainRestoreOperations", ex, "Merge terminated due to an error");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_019", ex);
                    }

                    if (currentmergestate != MergeProcessState.Finished)
                    {
                        L("MainRestoreOperations", "merge state did not end up as \"finished\"");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_019");
                    }

                    L("MainRestoreOperations", "virtual disk merged successfully");
                }

                ((Contracts.Data.Jobs.OperationRetrospective.InstantBootRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = restorer.GetRestoredVirtualMachineId();
                // Set only after the restored VM id has been written into the job's retrospective.
                // That cast throws if the retrospective is not an InstantBootRetrospective.
                restoreWasSuccessful = true;
            }
            finally
            {
                // If the restore failed, a release error is only logged so the original exception
                // keeps propagating. If the restore succeeded, the release error is rethrown.
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    restorer.ReleaseRestore(restoreWasSuccessful);
                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception ex)
                {
                    if (restoreWasSuccessful)
                    {
                        throw;
                    }
                    Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE" , ex);
                }
            }
        }

        /// <summary>
        /// Ignores events that carry no progress, and otherwise feeds them to the same handler the
        /// polling loop uses.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                CommonDtProgressHandler(e.DataTransferProgress);
            }
        }



        #region Logging
        /// <summary>
        /// The message is a composite format string passed to string.Format, so literal braces must
        /// be doubled. Nothing is logged when Logger is null.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private void L(string methodName, string message, params object[] parameters)
        {
            string logMessage = "VMW_INSTANTBOOT_CONTROLLER: " + methodName + ": " + (string.Format(message, parameters));
            if (Logger != null)
            {
                Logger.Trace("Lannoto.Providers.Controllers.InstantBootControllers.VmwareInstantBootController",
                    logMessage);
            }
        }

        /// <summary>
        /// Same as the overload above, but the exception is passed to the trace call as well.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private void L(string methodName, Exception ex, string message, params object[] parameters)
        {
            string logMessage = "VMW_INSTANTBOOT_CONTROLLER: " + methodName + ": " + (string.Format(message, parameters));
            if (Logger != null)
            {
                Logger.Trace("Lannoto.Providers.Controllers.InstantBootControllers.VmwareInstantBootController",
                    logMessage, ex);
            }
        }
        #endregion
    }
}
