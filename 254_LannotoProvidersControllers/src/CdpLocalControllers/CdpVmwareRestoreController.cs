/*
 * Restores an ESXi virtual machine from the store to a host. Inside an entity session and a store
 * restore session it opens itself, it reads the VM config file, builds a VMware restore provider
 * from it, and feeds every disk except the config entry through PrimaryRestore.RestoreVm into
 * restore streams from that provider. A ten-minute keep-alive timer calls the provider's
 * GetServerTime while data is copied. Once the provider exists and the abort check passes, the
 * timer is disposed and the provider released in finally blocks. After a successful transfer, the
 * restored VM's id is stored in the job's restore retrospective.
 */
using System;
using Lannoto.Providers.Deduplication.Utils;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Common.Castle;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Operations;
using System.Timers;
using Lannoto.Providers.SblStore;
using System.ServiceModel;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// controller to restore ESXi virtual machines
    /// </summary>
	public class CdpVmwareRestoreController : CdpBaseRestoreController
    {
        #region Fields

        private const bool skipCorruption = true;
        /// <summary>
        /// Set in MainRestoreOperations before the keep-alive timer starts, because the timer
        /// handler calls it.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;
        /// <summary>
        /// Passed to PrimaryRestore.RestoreVm as its restored file list. Nothing else in this class
        /// reads it.
        /// </summary>
        private readonly List<string> restoredFileList;
        protected IVmwareControllerOptions VmwareControllerOptions
        {
            // Read from optionsManager on every access, not cached.
            get { return optionsManager.GetOption<IVmwareControllerOptions>(); }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// ESXi restore controller constructor
        /// </summary>
        /// <param name="job">job object</param>
        /// <param name="providerFactory">provider factory instance</param>
        /// <param name="driveSharing">drive sharing instance</param>
        public CdpVmwareRestoreController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, ILogProvider logProvider)
             : base(job, providerFactory, driveSharing, logProvider)
        {
            // Starts empty for each controller instance.
            restoredFileList = new List<string>();
        }
        #endregion

        #region job specific voodoo
        /// <summary>
        /// restore esxi virtual machine
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Main restore operations...");
            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            // Reset to zero because the disk loop below adds each disk's capacity to this total.
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject, false);
            bool failed = false;
            // The descriptor for the store session that reads the config file and the disk data,
            // for the restore point at VersionTime.
            var readingFilesDescriptor = new RestoreOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, Entity, RestoreParameters.VersionTime, true, RestorePreloadedConfig.StoreServiceDetails.Address);
            // The entity session uses the restore session type and the SBL backup location, realm
            // and encryption key.
            var sessionDescriptor = new EntitySessionOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc,
                SblBackupLocation, SblRealmId, Entity, "VMB9", SessionType.Restore, SblEncKey, false, true, RestorePreloadedConfig.StoreServiceDetails.Address);
           
            // The entity session must be open before the store restore session is created. Both
            // stay open for the whole restore and are disposed after the release in the finally
            // below.
            using (inception.StartEntitySession(sessionDescriptor, cancellationTokenSource.Token))
            {
                using (var readingSession = inception.CreateStoreRestoreSession(readingFilesDescriptor))
                {
                    var storeSession = readingSession.Component;
                    // The restore session is started before the config file is read, and the same
                    // session is later passed to RestoreVm.
                    storeSession.StartRestoreSession();
                    using (MemoryStream configFile = new MemoryStream())
                    {
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Retrieved config stream from file");
                        // Writes the VMware ("VMW") config file into the memory stream, decrypting
                        // with SblEncKey.
                        storeSession.TransferVmConfigFile(configFile, "VMW", SblEncKey);
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Retrieved config stream");
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Getting restore provider...");
                        // The transfer leaves the position at the end of the stream, so it is
                        // rewound before the provider reads it.
                        configFile.Position = 0;
                        //get provider
                        vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger, RestoreParameters.RestoreToHost, RestoreParameters.NewRestoreVmName, configFile, RestoreParameters.DisableNicCard,
                            VmwareControllerOptions, RestoreParameters.DataStoreName, BackupHistoryEntry.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList(), null, true);
                        // The provider was built from the config and the backup file names of
                        // every included file except the config path.
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Got provider");
                    }
                    // Runs before the try block. An abort here leaves the provider unreleased and
                    // the timer never started.
                    CheckControllerAbort();
                    // create esxi session keep alive timer
                    var esxKeepAliveTimer = new Timer(600000) { Enabled = false };
                    // The timer created above fires every 600000 ms (ten minutes). It is disabled
                    // until started after the target descriptors are built. The free-space check
                    // in this controller runs before PrepareRestore.
                    try
                    {
                        // CheckFreeSpace
                        FreeSpaceHelper.CheckFreeSpace(ProviderFactory, RestoreParameters, RestoreFileList);
                        // preprare restore
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Preparing restore...");
                        bool warning;
                        // A warning does not stop the restore. It only queues the NIC warning
                        // message as a job warning.
                        vmwareRestoreProvider.PrepareRestore(out warning);
                        if (warning)
                        {
                            var msg = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), this.Job.ID,
                                ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning);
                            this.AddErrorMessage(msg);
                        }
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Starting to process file list...");
                        // restore file one by one
                        ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                        ProgressObject.Current = 0;
                        SetProgressObject(ProgressObject, false);
                        var restoreDescriptor = new RestoreDescriptor(RestoreParameters.VersionTime, CustomerId, Job.ClusterId,
                            Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, SblEncKey.ToDedup(), Logger);
                        var targetDescriptors = new List<TargetDescriptor>();
                        // The config entry is restored through the provider, so it gets no target
                        // descriptor.
                        foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                        {
                            CheckControllerAbort();
                            // Each target's delegate opens the provider's restore stream for the
                            // given backup file name and wraps it with a 512 value and the disk's
                            // original capacity.
                            targetDescriptors.Add(new TargetDescriptor(restoreFile.SourceFilePath,backupFilename =>
                            {
                                var stream = vmwareRestoreProvider.GetRestoreStream(backupFilename, Job.HostOperatingSystem);
                                return new BlockSafeStream(stream, 512, restoreFile.OriginalDiskCapacity, false, true);
                            },restoreFile.Key));
                            // Progress total is the sum of the disks' original capacities. For
                            // example, disks of 20 GB and 30 GB give 50 GB.
                            ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                        }
                        var primaryRestore = new PrimaryRestore { Progress = ProgressObject };
                        primaryRestore.ProgressEvent += this.OnProgressEvent;
                        // The handler is attached before Start, so every tick from here until the
                        // outer finally calls GetServerTime.
                        esxKeepAliveTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                        esxKeepAliveTimer.Start();
                        // Declared outside the try so the finally can unsubscribe and dispose it
                        // even if its constructor or RestoreVm throws.
                        ControlEvents ctrlEvents = null;
                        try
                        {
                            ctrlEvents = new ControlEvents(this, Logger);
                            ctrlEvents.StateChange += DataTransferProgressEvent;
                            ProgressObject.AllowAbort = true;
                            ProgressObject.ShowMarquee = false;
                            this.SetProgressObject(ProgressObject, false);
                            // A sandbox restore passes no corruption callback, so no corruption
                            // warning is added. Other restores call AddCorruptionWarning. The
                            // corrupted-block limit comes from the restore controller options.
                            var ctx = new RestoreContext(RestoreControllerOptions.MaximumCorruptedBlocks, RestoreParameters.SandboxRestore ? null : (Action)AddCorruptionWarning);
                            // The store session opened above is reused here. The call is told the
                            // session is not started, and corrupted blocks are skipped within the
                            // context's limit.
                            primaryRestore.RestoreVm(
                                ConcurrencyOptionsResolver.Resolve(SessionType.Restore, SblBackupLocation),
                                TubeControllerOptions,
                                restoreDescriptor,
                                targetDescriptors.ToArray(),
                                restoredFileList,
                                ctrlEvents,
                                storeSession,
                                SblBackupLocation,
                                RestoreParameters.SandboxRestore,
                                false,
                                ctx,
                                restoreSessionStarted: false,
                                skipCorrupted: true);
                            // After the data transfer, the progress shows a marquee and abort is
                            // disabled for the remaining steps.
                            ProgressObject.ShowMarquee = true;
                            ProgressObject.AllowAbort = false;
                            this.SetProgressObject(ProgressObject, false);
                        }
                        finally
                        {
                            if (ctrlEvents != null)
                            {
                                ctrlEvents.StateChange -= DataTransferProgressEvent;
                                ctrlEvents.Dispose();
                            }
                            // Detaches the progress forwarder so later restore events do not
                            // update this job's progress.
                            primaryRestore.ProgressEvent -= this.OnProgressEvent;
                        }
                        ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = vmwareRestoreProvider.GetRestoredVirtualMachineId();
                        // The flag becomes true only after the transfer and the retrospective
                        // update have completed. ReleaseRestore receives that value.
                        failed = true;
                    }
                    finally
                    {
                        // stop esxi session keep alive timer
                        try
                        {
                            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Closing keep alive timer");
                            // An error while stopping or disposing the timer is only logged, so it
                            // cannot prevent the provider from being released below.
                            esxKeepAliveTimer.Stop();
                            esxKeepAliveTimer.Dispose();
                        }
                        catch (Exception e)
                        {
                            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Keep alive timer could not be closed", e);
                        }
                        try
                        {
                            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Releasing restore");
                            // Called on both success and failure, with the flag set above.
                            vmwareRestoreProvider.ReleaseRestore(failed);
                            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Done");
                        }
                        catch (Exception e)
                        {   //dont overwrite the original exception
                            // If the flag is true, the ReleaseRestore exception is rethrown.
                            // Otherwise an earlier exception is already propagating, and this one
                            // is only logged so it does not replace it.
                            if (failed)
                            {
                                throw;
                            }
                            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", e);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. It calls the provider's GetServerTime every ten
        /// minutes while the timer runs.
        /// </summary>
        private void EsxiSessionKeepAliveElapsedEvent(object sender, System.Timers.ElapsedEventArgs args)
        {
            vmwareRestoreProvider.GetServerTime();

        }

        /// <summary>
        /// Passes the dedup progress snapshot on to the base class unchanged.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress, false);
        }
        #endregion
    }
}
