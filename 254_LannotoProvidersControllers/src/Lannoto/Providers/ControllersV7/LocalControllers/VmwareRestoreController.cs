/*
 * Restores a VMware virtual machine from one backup version. The config file is fetched from the
 * repository into memory and used to build a VMware restore provider. The provider then prepares
 * the target, and each disk becomes a target descriptor that the dedup restore writes through
 * provider streams. While data moves, a ten-minute timer calls the provider's GetServerTime, and
 * dedup progress events update the shared progress object. Cleanup stops the timer and releases
 * the provider, passing whether the restore finished.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Controllers.LocalControllers;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    public class VmwareRestoreController : BaseRestoreController
    {
        private const bool skipCorruption = true;
        /// <summary>
        /// Created once per controller and handed to the dedup restore call as its restored-file
        /// list.
        /// </summary>
        private readonly List<string> restoredFileList;

        /// <summary>
        /// Null until MainRestoreOperations builds it; the timer handler and the release step both
        /// read it, so neither may run before that assignment.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;

        #region Constructor
        public VmwareRestoreController(
            Job job,
            IProviderFactory providerFactory,
            IControllerLoggerPathBuilder
            controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            restoredFileList = new List<string>();
        }
        #endregion

        #region Init / Deinit
        /// <summary>
        /// Runs the whole restore in order: fetch config, build provider, prepare, queue disks,
        /// transfer, record the restored VM id, then release. The release and timer cleanup run in
        /// the finally block whether or not the transfer succeeded.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Main restore operations...");

            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject);

            bool isRestoreCompleted = false;

            using (MemoryStream stream = new MemoryStream())
            {
                Log(MethodBase.GetCurrentMethod().Name, "Retrieved config stream from file");

                // The config is written into the memory stream, leaving its position at the end.
                RepoProvider.FetchVmConfigFile(CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, "VMW", RestoreParameters.VersionTime, stream, EncKey);

                Log(MethodBase.GetCurrentMethod().Name, "Retrieved config stream");
                Log(MethodBase.GetCurrentMethod().Name, "Getting restore provider...");

                // Rewinds the stream so the provider reads the config from the start rather than
                // seeing an empty remainder.
                stream.Position = 0;

                // The provider gets only backup file names that are not excluded and are not the
                // config entry, because the config arrives through the stream instead.
                vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger, RestoreParameters.RestoreToHost, RestoreParameters.NewRestoreVmName, stream, RestoreParameters.DisableNicCard, ConfigurationProvider, RestoreParameters.DataStoreName, BackupHistoryEntry.Files.Where(f => f.Excluded == false && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList(), null);

                Log(MethodBase.GetCurrentMethod().Name, "Got provider");
            }

            // Gives an abort request a chance to stop the job before anything on the host is
            // prepared.
            CheckControllerAbort();

            // 10 * 60 * 1000 ms = 600,000 ms, ten minutes; it stays disabled until the disk
            // targets are built and the handler is attached.
            Timer esxiSessionResetTimer = new Timer(10 * 60 * 1000) { Enabled = false };

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Preparing restore...");

                bool nicCardDisabled;
                vmwareRestoreProvider.PrepareRestore(out nicCardDisabled);

                // The restore continues; a disabled NIC is only reported to the job as a warning.
                if (nicCardDisabled)
                {
                    ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID, ErrorMessageOperationType.Restore, ErrorMessageSeverity.Warning);
                    AddErrorMessage(errorMessage);
                }

                Log(MethodBase.GetCurrentMethod().Name, "Starting to process file list...");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Current = 0;
                SetProgressObject(ProgressObject);

                FreeSpaceHelper.CheckFreeSpace(this.ProviderFactory, this.RestoreParameters, RestoreFileList, Logger);

                RestoreDescriptor restoreDescriptor
                    = new RestoreDescriptor(
                        RestoreParameters.VersionTime,
                        CustomerId,
                        Job.ClusterId,
                        Job.VirtualMachineSystemId,
                        TemporaryFolderProvider.FolderPath,
                        EncKey,
                        Logger);

                List<TargetDescriptor> target = new List<TargetDescriptor>();

                // The config entry is skipped here for the same reason it was left out of the
                // provider's file list.
                foreach (BackupFile restoreFile in RestoreFileList.Where((file) => (file.Key != FileAndFolderNames.ConfigPath)))
                {
                    CheckControllerAbort();

                    // Each target opens its stream lazily through the provider and wraps it in a
                    // BlockSafeStream with a 512 block size and the disk's capacity. The foreach
                    // variable is fresh on each pass, so each lambda keeps its own file.
                    target.Add(
                        new TargetDescriptor(
                            restoreFile.SourceFilePath,
                            (backupFilename) => { return new BlockSafeStream(vmwareRestoreProvider.GetRestoreStream(backupFilename, Job.HostOperatingSystem), 512, restoreFile.OriginalDiskCapacity); }
                            , restoreFile.Key));

                    // Total is the sum of disk capacities; disks of capacity 40 and 60 give a
                    // Total of 100.
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                PrimaryRestore restore
                    = new PrimaryRestore { Progress = ProgressObject };
                restore.ProgressEvent += OnProgressEvent;

                // The keep-alive starts only now, just before the long transfer.
                esxiSessionResetTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                esxiSessionResetTimer.Start();

                ControlEvents controlEvents = null;
                try
                {
                    controlEvents = new ControlEvents(this, Logger);
                    controlEvents.StateChange += DataTransferProgressEvent;

                    ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = true;
                    SetProgressObject(ProgressObject);

                    // A sandbox restore passes no callback, so corrupted blocks there raise no
                    // corruption warning; otherwise AddCorruptionWarning is called.
                    RestoreContext restoreContext
                        = new RestoreContext(
                            ConfigurationProvider.MaximumCorruptedBlocks,
                            RestoreParameters.SandboxRestore ? (Action)null
                                                             : (Action)AddCorruptionWarning);

                    restore.RestoreVm(RepoProvider,
                        restoreDescriptor,
                        target.ToArray(),
                        this.restoredFileList,
                        controlEvents,  // IControl Events interface
                        RestoreParameters.SandboxRestore,
                        false,
                        restoreContext,
                        ProviderFactory.GetDataVerificationProvider(
                            null,
                            ConfigurationProvider,
                            restoreDescriptor.SessionFolder,
                            Logger), true);

                    this.ProgressObject.ShowMarquee = true;
                    this.ProgressObject.AllowAbort = false;
                    SetProgressObject(ProgressObject);
                }
                finally
                {
                    // Unsubscribes and disposes even when RestoreVm throws; the null check covers
                    // a failure inside the ControlEvents constructor.
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }

                ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = vmwareRestoreProvider.GetRestoredVirtualMachineId();

                // Set only after the restored VM id is recorded, so any earlier exception leaves
                // it false for the release below.
                isRestoreCompleted = true;
            }
            finally
            {
                // Timer shutdown errors are logged and swallowed so the provider release below
                // still runs.
                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Closing keep alive timer");
                    esxiSessionResetTimer.Stop();
                    esxiSessionResetTimer.Dispose();
                }
                catch (Exception ex)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Keep alive timer could not be closed", ex);
                }

                try
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Releasing restore");
                    vmwareRestoreProvider.ReleaseRestore(isRestoreCompleted);
                    Log(MethodBase.GetCurrentMethod().Name, "Done");
                }
                catch (Exception innerException)
                {
                    // After a successful restore a release failure is rethrown; after a failed one
                    // it is only logged, so the original exception is the one that propagates.
                    if (isRestoreCompleted)
                        throw;
                    else
                        Log(MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", innerException);
                }
            }
        }


        /// <summary>
        /// Runs on a timer thread every ten minutes during the transfer, making a provider call to
        /// the server.
        /// </summary>
        void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            vmwareRestoreProvider.GetServerTime();
        }

        #endregion

        #region OnProgress Event
        /// <summary>
        /// Copies each dedup progress snapshot into the controller's progress.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            this.SetProgressObject(args.Progress);
        }
        #endregion

    }
}
