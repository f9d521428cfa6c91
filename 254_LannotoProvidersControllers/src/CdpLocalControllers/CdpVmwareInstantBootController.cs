/*
 * Runs an instant boot restore of a VMware virtual machine. It downloads the backed-up
 * configuration, builds a VMware restore provider from it and prepares the target. Each backed-up
 * disk then goes through a deduplicated primary restore into a stream that is also attached to the
 * instant boot session. After that it merges each disk's differencing stream while polling
 * progress. It finally stops the keep-alive timer and releases the restore. The provider is kept
 * in a field because the timer handler also calls it, so it must be set before the timer starts.
 */
using System;
using Lannoto.Providers.Deduplication.Utils;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Supplies the VMware-specific MainRestoreOperations override; job, parameters, progress,
    /// abort checks and the instant boot session come from the base controller.
    /// </summary>
    public class CdpVmwareInstantBootController : CdpBaseInstantBootController
    {
        #region Fields

        private const bool skipCorruption = true;
        /// <summary>
        /// Created empty in the constructor and handed to RestoreVm as its restored-file list.
        /// </summary>
        private readonly List<string> restoredFileList;

        /// <summary>
        /// Assigned in MainRestoreOperations once the config is downloaded; the keep-alive handler,
        /// the merge loop and the final ReleaseRestore all use it.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;

        #endregion

        protected IVmwareControllerOptions VmwareControllerOptions
        {
            // Looked up from the options manager on every read instead of being cached; its value
            // is passed to the restore provider factory.
            get { return optionsManager.GetOption<IVmwareControllerOptions>(); }
        }

        #region Constructors

        public CdpVmwareInstantBootController(Job job, IProviderFactory providerFactory, IInstantBootSessionProvider instantBootSessionProvider, ILogProvider logProvider)
            : base(job, providerFactory, instantBootSessionProvider, logProvider)
        {
            restoredFileList = new List<string>();
        }
        #endregion

        #region job specific voodoo
        /// <summary>
        /// The phases must stay in this order: build the provider from the config, prepare the
        /// restore, describe each disk, run the primary restore, then merge each disk. An exception
        /// from the download or provider creation happens before the outer try, so ReleaseRestore
        /// is not called in that case.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Tracer.Info("Main instant boot operations...",this, "MainRestoreOperations");
            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            // Total is zeroed because no disk sizes are known yet; it is summed from disk
            // capacities further down.
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject, false);
            bool failed = false;
            // The config stream only needs to live until the provider is built, so the provider
            // factory reads it inside this using block.
            using (MemoryStream configFile = new MemoryStream())
            {
                Tracer.Info("Retrieved config stream from file", this, "MainRestoreOperations");
                StoreQueryOperationWrapper.Component.DownloadConfigFileFromBackupLocation(VirtualMachineIdentifier, configFile, ((RestoreParameters)InstantBootParams).VersionTime, "VMW", cancellationTokenSource.Token,
               EncKey);
                Tracer.Info("Retrieved config stream, getting restore provider...", this, "MainRestoreOperations");

                // Rewinds after the download has written to the stream, otherwise the provider
                // would start reading at the end. The provider also gets the backup file names of
                // every non-excluded file except the config entry.
                configFile.Position = 0;
                //get provider
                vmwareRestoreProvider = ProviderFactory.GetVmwareRestoreProvider(Logger, ((RestoreParameters)InstantBootParams).RestoreToHost, ((RestoreParameters)InstantBootParams).NewRestoreVmName, 
                    configFile, ((RestoreParameters)InstantBootParams).DisableNicCard, VmwareControllerOptions, ((RestoreParameters)InstantBootParams).DataStoreName,
                    BackupHistoryEntry.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList(), null, true);
                Tracer.Trace("Got provider", this, "MainRestoreOperations");
            }
            // Checked before anything is done on the target host.
            CheckControllerAbort();
            // 600000 ms is ten minutes; the timer is created disabled, started only just before
            // the primary restore, and stopped and disposed in the outer finally.
            var esxKeepAliveTimer = new System.Timers.Timer(600000) {Enabled = false};
            try
            {
                Tracer.Info("Preparing restore...", this, "MainRestoreOperations");
                bool warning;
                // PrepareRestore reports a warning flag instead of throwing; a warning is stored
                // as a Warning-severity NIC message and the restore continues.
                vmwareRestoreProvider.PrepareRestore(out warning);
                if (warning)
                {
                    var msg = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), this.Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning);
                    this.AddErrorMessage(msg);
                }
                Tracer.Info("Starting to process file list...", this, "MainRestoreOperations");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Current = 0;
                SetProgressObject(ProgressObject, false);
                // Runs before any disk stream is opened, with the full RestoreFileList.
                FreeSpaceHelper.CheckFreeSpace(ProviderFactory, ((RestoreParameters)InstantBootParams), RestoreFileList);
                // One descriptor serves all disks: version time, customer, cluster and VM ids, the
                // temporary folder and the encryption key converted for dedup.
                var restoreDescriptor = new RestoreDescriptor(((RestoreParameters)InstantBootParams).VersionTime, this.Job.CustomerId, this.Job.ClusterId, this.Job.VirtualMachineSystemId, this.TemporaryFolderProvider.FolderPath, EncKey.ToDedup(), this.Logger);
                var targetDescriptors = new List<TargetDescriptor>();
                // The config entry is skipped because it was already downloaded; every other entry
                // becomes a target disk.
                foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    CheckControllerAbort();
                    // The factory lambda runs when the restore asks for this target, not here; it
                    // captures restoreFile, which is a new variable on each foreach iteration.
                    targetDescriptors.Add(new TargetDescriptor(restoreFile.SourceFilePath, backupFilename =>
                    {
                        //get stream
                        if (!int.TryParse(backupFilename, out int DiskKey))
                        {
                            Tracer.Error("Could not parse disk key", this, "MainRestoreOperations");
                            // The backup file name must be an integer disk key; a name like "2000"
                            // parses to 2000, while a non-numeric name ends the restore with
                            // VMW_017.
                            throw new Exception("ALTERR_INSTANTBOOT_VMW_017");
                        }
                        Tracer.Info("Obtaining restore stream", this, "MainRestoreOperations");
                        var restoreStream = vmwareRestoreProvider.GetRestoreStream(backupFilename, this.Job.HostOperatingSystem);
                        Tracer.Info("Adding restore stream to list of vddk streams", this, "MainRestoreOperations");
                        InstantBootSessionProvider.AddVirtualDiskStream(InstantBootParams.InstantBootSessionId, restoreStream);
                        Tracer.Info("Reading disk key", this, "MainRestoreOperations");
                        //attach stream
                        Tracer.Info("Attaching restore stream to instant boot provider", this, "MainRestoreOperations");
                        // The same restoreStream object is added to the session's virtual disk
                        // streams and attached under DiskKey, and the wrapper returned below
                        // writes into that same object.
                        InstantBootSessionProvider.AttachRestoreStream(InstantBootParams.InstantBootSessionId, DiskKey, restoreStream, null, null, null, null);
                        // The wrapper gets a 512-byte block size and OriginalDiskCapacity as its
                        // bound.
                        Tracer.Info("Restore stream attached successfully", this, "MainRestoreOperations");
                        //wrap in blocksafe stream to prevent lannoto from overshooting

                        return new BlockSafeStream(restoreStream, 512, restoreFile.OriginalDiskCapacity, false, false);
                    }, restoreFile.Key));
                    // Total becomes the sum of original capacities; disks of 40 GB and 10 GB give
                    // 50 GB, and restore progress is measured against that.
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }
                // primaryRestore shares ProgressObject, and its progress events reach
                // SetProgressObject through OnProgressEvent.
                var primaryRestore = new PrimaryRestore {Progress = ProgressObject};
                primaryRestore.ProgressEvent += this.OnProgressEvent;
                //start esxi session keep alive timer
                esxKeepAliveTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
                // Started only after the provider is prepared; Elapsed fires on a thread-pool
                // thread every ten minutes while the restore and the merge run.
                esxKeepAliveTimer.Start();
                //perform restore

                var ctx = new RestoreContext(RestoreControllerOptions.MaximumCorruptedBlocks, AddCorruptionWarning);
                
                // Declared outside the try so the finally can unsubscribe and dispose it whether
                // RestoreVm or the merge throws.
                ControlEvents ctrlEvents = null;
                try
                {
                    ctrlEvents = new ControlEvents(this, Logger);
                    ctrlEvents.StateChange +=DataTransferProgressEvent;
                    ProgressObject.AllowAbort = true;
                    ProgressObject.ShowMarquee = true;
                    SetProgressObject(ProgressObject, false);
                    // The entity session wraps the store restore session; both are disposed when
                    // RestoreVm returns or throws, before merging starts.
                    using (Inception.StartEntitySession(EntitySessionOperationDescriptor, cancellationTokenSource.Token))
                    {
                        using (var restoreSession = Inception.CreateStoreRestoreSession(RestoreOperationDescriptor))
                        {
                            // Corrupted blocks are skipped and handled through ctx, which carries
                            // MaximumCorruptedBlocks and AddCorruptionWarning;
                            // restoreSessionStarted is passed as false.
                            primaryRestore.RestoreVm(
                                ConcurrencyOptionsResolver.Resolve(SessionType.Restore, BackupLocation),
                                TubeControllerOptions,
                                restoreDescriptor,
                                targetDescriptors.ToArray(),
                                restoredFileList,
                                ctrlEvents,
                                restoreSession.Component,
                                BackupLocation,
                                ((RestoreParameters)InstantBootParams).SandboxRestore,
                                false,
                                ctx,
                                restoreSessionStarted: false,
                                skipCorrupted: true);
                        }

                    }
                    //at this point the primary restore is complete, fast forward the progress object
                    Tracer.Info("Starting merge", this, "MainRestoreOperations");
                ProgressObject.CurrentSubOperationCode = "MERGING";
                ProgressObject.ShowMarquee = false;
                ProgressObject.Total = 0;
                ProgressObject.FileTotal = RestoreFileList.Count(file => file.Key != FileAndFolderNames.ConfigPath);
                // Total is fixed at 1000000 so that Current can be set from the merge fraction;
                // FileTotal counts only the non-config disks.
                ProgressObject.Total = 1000000;
                ProgressObject.FileCurrent = 0;
                ProgressObject.AllowAbort = true;
                ProgressObject.ShowingCurrentInBytes = false;
                
                foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    // Incremented before the trace, so the first disk is logged as 1 of FileTotal.
                    ProgressObject.FileCurrent++;
                    Tracer.Info($"Merging disk {ProgressObject.FileCurrent} of {ProgressObject.FileTotal} with key {restoreFile.Key}", this, "MainRestoreOperations");
                    ProgressObject.Current = 0;
                    SetProgressObject(ProgressObject, false);
                    Tracer.Info("Reading disk key", this, "MainRestoreOperations");
                    // Parsed again because the merge is addressed by the same integer key that the
                    // stream was attached under.
                    if (!int.TryParse(restoreFile.Key, out int diskKey))
                    {
                        Tracer.Info("could not parse disk key", this, "MainRestoreOperations");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_017");
                    }
                    Tracer.Info("Starting merge", this, "MainRestoreOperations");
                    // The result must be a DifferencingStream; any other type, or null, ends the
                    // restore with VMW_018.
                    DifferencingStream diff = InstantBootSessionProvider.MergeVm(InstantBootParams.InstantBootSessionId, diskKey, null, null) as DifferencingStream;
                    if (diff == null)
                    {
                        Tracer.Error("Could not start merge", this, "MainRestoreOperations");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_018");
                    }
                    Tracer.Info("Merge in progress", this, "MainRestoreOperations");
                    MergeProcessState mergeState;
                    int minute = -1;
                    do
                    {
                        // While the merge polls, GetServerTime is called once in each clock minute
                        // that is a multiple of ten. At 10:20 it is called once, and minute=20
                        // blocks repeats during the other polls in that minute.
                        if (DateTime.Now.Minute % 10 == 0)
                        {
                            if (DateTime.Now.Minute != minute)
                            {
                                minute = DateTime.Now.Minute;
                                vmwareRestoreProvider.GetServerTime();
                            }
                        }
                        // Checked on each poll, roughly once a second; it shows ABORTING and
                        // throws, so the finally blocks do the cleanup.
                        if (AbortPending)
                        {
                            Tracer.Error("Abort detected", this, "MainRestoreOperations");
                            ProgressObject.CurrentSubOperationCode = "ABORTING";
                            ProgressObject.ShowMarquee = true;
                            ProgressObject.AllowAbort = false;
                            SetProgressObject(ProgressObject, false);
                            //restore provider will clean up the rest
                            throw new OperationCanceledException();
                        }
                        mergeState = diff.MergeState;
                        // The fraction is scaled to the fixed Total, so 0.25 gives Current 250000
                        // of 1000000.
                        ProgressObject.Current = (long)(diff.MergeProgress() * 1000000);
                        SetProgressObject(ProgressObject, false);
                        // Polling goes on while the state is CopyingParent or MergingChanges; any
                        // other state ends the loop and is checked below.
                        System.Threading.Thread.Sleep(1000);
                    } while (mergeState == MergeProcessState.CopyingParent || mergeState == MergeProcessState.MergingChanges);
                    // Error is wrapped with the stream's MergeException as inner exception; any
                    // other state that is not Finished throws VMW_019 without one.
                    if (mergeState == MergeProcessState.Error)
                    {
                        var ex = diff.MergeException;
                        Tracer.Error("Merge terminated due to an error", ex, this, "MainRestoreOperations");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_019", ex);
                    }
                    if (mergeState != MergeProcessState.Finished)
                    {
                        Tracer.Error("Merge state did not end up as \"finished\"", this, "MainRestoreOperations");
                        throw new Exception("ALTERR_INSTANTBOOT_VMW_019");
                    }
                    Tracer.Info("Virtual disk merged successfully", this, "MainRestoreOperations");
                }
                }

                finally
                {
                    if (ctrlEvents != null)
                    {
                        // Unsubscribes before disposing, so ctrlEvents no longer references
                        // DataTransferProgressEvent.
                        ctrlEvents.StateChange -=DataTransferProgressEvent;
                        ctrlEvents.Dispose();
                    }
                }
                ((InstantBootRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = vmwareRestoreProvider.GetRestoredVirtualMachineId();

                failed = true;
            }
            finally
            {
                // Timer cleanup has its own try, so a failure here is only logged and
                // ReleaseRestore still runs.
                try
                {
                    Tracer.Info("Closing keep alive timer", this, "MainRestoreOperations");
                    esxKeepAliveTimer.Stop();
                    esxKeepAliveTimer.Dispose();
                }
                catch (Exception e)
                {
                    Tracer.Warn("Keep alive timer could not be closed", e, this, "MainRestoreOperations");
                }
                try
                {
                    Tracer.Info("Releasing restore", this, "MainRestoreOperations");
                    vmwareRestoreProvider.ReleaseRestore(failed);
                    Tracer.Info("Done", this, "MainRestoreOperations");
                }
                catch (Exception e)
                {   //dont overwrite the original exception
                    // A release exception is rethrown when failed is set; otherwise it is only
                    // logged as a warning.
                    if (failed)
                    {
                        throw;
                    }
                    Tracer.Warn("ADDITIONAL ERROR WHEN RELEASING RESTORE", e, this, "MainRestoreOperations");

                }
            }

        }

        /// <summary>
        /// Runs on a timer thread every ten minutes and makes the same GetServerTime call the merge
        /// loop makes.
        /// </summary>
        private void EsxiSessionKeepAliveElapsedEvent(object sender, System.Timers.ElapsedEventArgs args)
        {
            vmwareRestoreProvider.GetServerTime();

        }

        /// <summary>
        /// Passes PrimaryRestore progress unchanged to the controller's progress reporting.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress, false);
        }
        #endregion
    }
}
