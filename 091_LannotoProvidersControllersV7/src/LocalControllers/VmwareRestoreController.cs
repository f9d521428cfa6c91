/*
 * Restores a VMware virtual machine from one backup version. The VM config file is fetched from
 * the repository into memory and given to a VMware restore provider, together with the backup file
 * names of every non-excluded, non-config file. Each selected disk is then streamed back through a
 * PrimaryRestore run. MainRestoreOperations drives the whole sequence and stores the provider in a
 * field that the timer handler also uses; that handler calls GetServerTime every ten minutes while
 * data is moving. Progress is forwarded to the base progress object, and the timer is stopped and
 * ReleaseRestore called on every exit path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Timers;
using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Base;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Storage;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Options;
using Lannoto.Extensions;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.ControllersV7.Operations;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Core;
using Lannoto.Providers.Deduplication.DataStructures;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Quotas;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Resources.Strings;

// ReSharper disable once CheckNamespace
namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    // ReSharper disable once UnusedMember.Global
    public class VmwareRestoreController : BaseRestoreController
    {
        private const bool skipCorruption = true;

        /// <summary>
        /// Handed to RestoreVm on each run; it is created once in the constructor and never cleared
        /// in this class.
        /// </summary>
        private readonly List<string> restoredFileList;

        /// <summary>
        /// Null until MainRestoreOperations assigns it; the timer handler and the cleanup block
        /// only run after that assignment.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;

        public VmwareRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logger, bool remote,
                                       string remoteInvokerAddress = "")
            : base(job, providerFactory, logger, remote, remoteInvokerAddress)
        {
            this.restoredFileList = new List<string>();
        }

        protected override void MainRestoreOperations()
        {
            this.Log(MethodInfo.GetCurrentMethod().Name, "Main restore operations...");

            this.ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            // Reset because Total is rebuilt below by summing the capacity of each disk to
            // restore.
            this.ProgressObject.Total = 0;
            this.SetProgressObject(this.ProgressObject);

            // Becomes true only once RestoreVm and the recording of the restored VM id have both
            // succeeded; the cleanup uses it both as the ReleaseRestore argument and to decide
            // whether a release failure is rethrown.
            bool restorePrepared = false;

            using (MemoryStream configStream = new MemoryStream())
            {
                this.Log(MethodInfo.GetCurrentMethod().Name, "Retrieved config stream from file");
                this.RepoProvider.FetchVmConfigFile(this.CustomerId, this.Job.ClusterId,
                                                    this.Job.VirtualMachineSystemId, "VMW",
                                                    this.RestoreParameters.VersionTime, configStream, this.EncKey);

                this.Log(MethodInfo.GetCurrentMethod().Name, "Retrieved config stream");
                this.Log(MethodInfo.GetCurrentMethod().Name, "Getting restore provider...");

                // FetchVmConfigFile left the position at the end of what it wrote, so the stream
                // is rewound before the provider reads it.
                configStream.Position = 0;
                // The file list given to the provider drops excluded entries and the config entry,
                // which arrives separately as configStream.
                this.vmwareRestoreProvider = this.ProviderFactory.GetVmwareRestoreProvider(
                    this.Logger,
                    this.RestoreParameters.RestoreToHost,
                    this.RestoreParameters.NewRestoreVmName,
                    configStream,
                    this.RestoreParameters.DisableNicCard,
                    this.RestoreParameters.DataStoreName,
                    this.BackupHistoryEntry.Files
                        .Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath)
                        .Select(e => e.BackupFileName).ToList());

                this.Log(MethodInfo.GetCurrentMethod().Name, "Got provider");
            }


            this.CheckControllerAbort();

            // 10 * 60 * 1000 ms is 600,000 ms, or ten minutes. The timer is created disabled and
            // outside the try so the finally block can always stop and dispose it; it is only
            // started once the restore targets are built.
            Timer esxiSessionKeepAlive = new Timer(10 * 60 * 1000) {Enabled = false};
            try
            {
                // Free space is checked before PrepareRestore, so a shortfall stops the run before
                // the provider has set anything up.
                FreeSpaceHelper.CheckFreeSpace(this.ProviderFactory, this.RestoreParameters, this.RestoreFileList,
                                               this.Logger);

                this.Log(MethodInfo.GetCurrentMethod().Name, "Preparing restore...");
                bool nicWarning;
                this.vmwareRestoreProvider.PrepareRestore(out nicWarning);
                // A NIC problem is recorded as a low-severity, non-fatal message, and the restore
                // carries on.
                if (nicWarning)
                {
                    var vmwareWarning = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), this.Job.ID,
                        ErrorMessageOperationType.RESTORE, ErrorMessageSeverity.LOW, false);

                    this.AddErrorMessage(vmwareWarning);
                }

                this.Log(MethodInfo.GetCurrentMethod().Name, "Starting to process file list...");

                this.ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                this.ProgressObject.Current = 0;
                this.SetProgressObject(this.ProgressObject);

                var backupDescriptor = new RestoreDescriptor(this.RestoreParameters.VersionTime, this.CustomerId,
                                                             this.Job.ClusterId, this.Job.VirtualMachineSystemId,
                                                             this.TemporaryFolderProvider.FolderPath, this.EncKey,
                                                             this.Logger);

                var restoreTargets = new List<TargetDescriptor>();

                // The config file is skipped here because it was already delivered through the
                // config stream; the abort check gives one cancellation point per disk.
                foreach (var restoreFile in this.RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    this.CheckControllerAbort();

                    // Local copy captured by the stream factory, so each target keeps its own
                    // file's capacity and path.
                    var currentFile = restoreFile;
                    // The factory only runs when the restore asks for a target's stream, wrapping
                    // the provider's restore stream for that backup file in a BlockSafeStream
                    // sized to the disk's original capacity.
                    restoreTargets.Add(new TargetDescriptor(currentFile.SourceFilePath,
                                                            backupFilename =>
                                                                new BlockSafeStream(
                                                                    this.vmwareRestoreProvider.GetRestoreStream(backupFilename,
                                                                        this.Job.HostOperatingSystem), 512,
                                                                    currentFile.OriginalDiskCapacity, false, true),
                                                            currentFile.Key));

                    // For example, disks of 40 GB and 60 GB give a Total of 100 GB.
                    this.ProgressObject.Total += currentFile.OriginalDiskCapacity;
                }


                // PrimaryRestore shares the same ProgressObject, and its ProgressEvent is pushed
                // back through SetProgressObject.
                var restoreProvider = new PrimaryRestore {Progress = this.ProgressObject};
                restoreProvider.ProgressEvent += this.OnProgressEvent;

                esxiSessionKeepAlive.Elapsed += this.EsxiSessionKeepAliveElapsedEvent;
                esxiSessionKeepAlive.Start();

                ControlEvents controlEvents = null;
                try
                {
                    // Created inside the try so the finally block can unsubscribe and dispose it
                    // even if RestoreVm throws.
                    controlEvents = new ControlEvents(this, this.Logger);
                    controlEvents.StateChange += this.DataTransferProgressEvent;

                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = true;
                    this.SetProgressObject(this.ProgressObject);

                    // A sandbox restore passes no corruption callback, so no corruption warnings
                    // are added. The block limit comes from configuration either way.
                    var restoreContext =
                        new RestoreContext(
                            this.ConfigurationProvider.MaximumCorruptedBlocks,
                            this.RestoreParameters.SandboxRestore ? null : (Action) this.AddCorruptionWarning);

                    restoreProvider.RestoreVm(
                        this.RepoProvider,
                        backupDescriptor,
                        restoreTargets.ToArray(),
                        this.restoredFileList,
                        controlEvents,
                        this.RestoreParameters.SandboxRestore,
                        false,
                        restoreContext,
                        this.ProviderFactory.GetDataVerificationProvider(null, this.ConfigurationProvider,
                                                                         backupDescriptor.SessionFolder, this.Logger),
                        true, true);

                    // Once the transfer has finished, aborting is switched off again.
                    this.ProgressObject.ShowMarquee = true;
                    this.ProgressObject.AllowAbort = false;
                    this.SetProgressObject(this.ProgressObject);
                }
                finally
                {
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= this.DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }

                ((RestoreRetrospective) this.Job.OperationRetrospective).RestoredVirtualMachineSystemId =
                    this.vmwareRestoreProvider.GetRestoredVirtualMachineId();

                // Reached only if the cast and GetRestoredVirtualMachineId also succeed; otherwise
                // the flag stays false.
                restorePrepared = true;
            }
            finally
            {
                // Each cleanup step has its own try, so a failure to close the timer does not skip
                // ReleaseRestore.
                try
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Closing keep alive timer");

                    esxiSessionKeepAlive.Stop();
                    esxiSessionKeepAlive.Dispose();
                }
                catch (Exception e)
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Keep alive timer could not be closed", e);
                }

                try
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Releasing restore");
                    this.vmwareRestoreProvider.ReleaseRestore(restorePrepared);
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Done");
                }
                catch (Exception e)
                {
                    // After a completed restore, a release failure propagates. Otherwise the try
                    // block is already unwinding with its own exception, so the release error is
                    // only logged rather than replacing it.
                    if (restorePrepared)
                    {
                        throw;
                    }

                    this.Log(MethodInfo.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", e);
                }
            }
        }


        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // The returned time is discarded. System.Timers.Timer raises Elapsed on a thread-pool
            // thread, so this call runs alongside the restore.
            this.vmwareRestoreProvider.GetServerTime();
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Replaces the controller's progress with the snapshot carried by the event.
            this.SetProgressObject(args.Progress);
        }
    }
}
