/*
 * Restores a whole VMware virtual machine from a backup version to a target host.
 * MainRestoreOperations fetches the VM config into memory and builds the restore provider from it
 * and from the non-excluded, non-config backup files. It then checks free space, prepares the
 * restore and hands one lazily opened disk stream per file to PrimaryRestore, while a timer calls
 * GetServerTime every ten minutes. The finally blocks stop the timer and release the restore,
 * rethrowing a release failure only when the restore itself succeeded.
 */
namespace Lannoto.Providers.Controllers.CDPLocalControllers
{
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Base.Streams;
    using Lannoto.Common.Constants;
    using Lannoto.Contracts.Data.BackupData;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.DataStructures;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Jobs.OperationRetrospective;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.DriveSharing;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.PathBuilders;
    using Lannoto.Providers.Controllers.Helpers;
    using Lannoto.Providers.Deduplication.Operations;
    using Lannoto.Providers.Deduplication.Stores.Contexts;
    using Lannoto.Resources.Strings;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Timers;

    public class CdpVmwareRestoreController : CdpBaseRestoreController
    {
        private const bool skipCorruption = true;
        /// <summary>
        /// Passed to PrimaryRestore.RestoreVm as its restored-files list; this class only creates
        /// it.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Set inside the using block below; the stream delegates and the keep-alive handler depend
        /// on it being assigned first.
        /// </summary>
        private IVmwareRestoreProvider vmwareRestoreProvider;

        public CdpVmwareRestoreController(
            Job job,
            IProviderFactory providerFactory,
            IDriveSharing driveSharing,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            this.restoredFileList = new List<string>();
        }

        protected override void MainRestoreOperations()
        {
            this.Log(MethodInfo.GetCurrentMethod().Name, "Main restore operations...");

            // Progress Object
            this.ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            // Total is rebuilt below as the sum of the restored files' disk capacities.
            this.ProgressObject.Total = 0;
            this.SetProgressObject(this.ProgressObject);

            bool restoredSuccess = false;

            // The config bytes live only in memory, and the stream is disposed as soon as
            // GetVmwareRestoreProvider returns.
            using (MemoryStream ms = new MemoryStream())
            {
                this.Log(MethodInfo.GetCurrentMethod().Name, "Retrieved config stream from file");

                this.RepoProvider.FetchVmConfigFile(this.CustomerId, this.Job.ClusterId, this.Job.VirtualMachineSystemId, "VMW", this.RestoreParameters.VersionTime, ms, this.EncKey);

                this.Log(MethodInfo.GetCurrentMethod().Name, "Retrieved config stream");

                this.Log(MethodInfo.GetCurrentMethod().Name, "Getting restore provider...");
                // FetchVmConfigFile leaves the position at the end of what it wrote; without
                // rewinding, the provider would read an empty stream.
                ms.Position = 0;
                // Excluded files and the config entry are filtered out, so the provider receives
                // only the backup file names of the disks to restore.
                this.vmwareRestoreProvider = this.ProviderFactory.GetVmwareRestoreProvider(
                    this.Logger,
                    this.RestoreParameters.RestoreToHost,
                    this.RestoreParameters.NewRestoreVmName,
                    ms,
                    this.RestoreParameters.DisableNicCard,
                    this.ConfigurationProvider,
                    this.RestoreParameters.DataStoreName,
                    this.BackupHistoryEntry.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList());

                this.Log(MethodInfo.GetCurrentMethod().Name, "Got provider");
            }

            this.CheckControllerAbort();

            // 600000 ms is ten minutes. The timer is declared outside the try so the finally block
            // can always stop and dispose it, even if it never started.
            Timer esxiSessionKeepAliveTimer = new Timer(600000) { Enabled = false };
            try
            {
                // This check sits inside the try, so if it fails, ReleaseRestore still runs with
                // false even though PrepareRestore was never reached.
                FreeSpaceHelper.CheckFreeSpace(this.ProviderFactory, this.RestoreParameters, this.RestoreFileList, this.Logger);

                this.Log(MethodInfo.GetCurrentMethod().Name, "Preparing restore...");

                // A NIC removed during preparation becomes a non-fatal warning; the restore
                // continues.
                this.vmwareRestoreProvider.PrepareRestore(out bool networkCardRemovedDuringRestore);

                if (networkCardRemovedDuringRestore)
                {
                    var message = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), this.Job.ID, ErrorMessageOperationType.Restore);

                    this.AddErrorMessage(message, false);
                }

                this.Log(MethodInfo.GetCurrentMethod().Name, "Starting to process file list...");

                // Progress Object - Restoring Data
                this.ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                this.ProgressObject.Current = 0;
                this.SetProgressObject(this.ProgressObject);

                RestoreDescriptor restoreDescriptor = new RestoreDescriptor(this.RestoreParameters.VersionTime, this.CustomerId, this.Job.ClusterId, this.Job.VirtualMachineSystemId, this.TemporaryFolderProvider.FolderPath, this.EncKey, this.Logger);
                List<Deduplication.Contracts.TargetDescriptor> fileList = new List<Deduplication.Contracts.TargetDescriptor>();

                // The config entry has no disk target and is skipped.
                foreach (BackupFile restoreFile in this.RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                {
                    this.CheckControllerAbort();
                    // The stream is opened only when the dedup layer asks for this backup file,
                    // wrapped in 512-byte blocks up to the file's OriginalDiskCapacity.
                    fileList.Add(new Deduplication.Contracts.TargetDescriptor(restoreFile.SourceFilePath, delegate (string backupFilename)
                    {
                        return new BlockSafeStream(this.vmwareRestoreProvider.GetRestoreStream(backupFilename, this.Job.HostOperatingSystem), BlockAlignedTransfer.DiskBlocksize512Bytes, restoreFile.OriginalDiskCapacity, false, true);
                    }, restoreFile.Key));

                    // For example, files of 100 and 300 capacity give a progress Total of 400.
                    this.ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                PrimaryRestore controller = new PrimaryRestore()
                {
                    Progress = this.ProgressObject
                };
                controller.ProgressEvent += this.OnProgressEvent;

                // Started only after all targets are built, so the ten-minute GetServerTime calls
                // cover the transfer itself.
                esxiSessionKeepAliveTimer.Elapsed += this.EsxiSessionKeepAliveElapsedEvent;
                esxiSessionKeepAliveTimer.Start();

                ControlEvents eventHandler = null;
                // The finally always unsubscribes and disposes the event handler, whether
                // RestoreVm returns or throws.
                try
                {
                    eventHandler = new ControlEvents(this, this.Logger);
                    eventHandler.StateChange += this.DataTransferProgressEvent;
                    // Abort is allowed only during the data transfer and is turned off again after
                    // RestoreVm returns.
                    this.ProgressObject.AllowAbort = true;
                    this.ProgressObject.ShowMarquee = true;
                    this.SetProgressObject(this.ProgressObject);

                    // Sandbox restores get no corruption callback, so tolerated corrupted blocks
                    // add no warning for them.
                    var context = new RestoreContext(this.ConfigurationProvider.MaximumCorruptedBlocks, this.RestoreParameters.SandboxRestore ? null : new Action(this.AddCorruptionWarning));

                    controller.RestoreVm(
                        this.RepoProvider,
                        restoreDescriptor,
                        fileList.ToArray(),
                        this.restoredFileList,
                        eventHandler,
                        this.RestoreParameters.SandboxRestore,
                        supportSplitDeltaFile: false,
                        context: context,
                        dataVerificationProvider: this.ProviderFactory.GetDataVerificationProvider(null, this.ConfigurationProvider, restoreDescriptor.SessionFolder, this.Logger));

                    this.ProgressObject.ShowMarquee = true;
                    this.ProgressObject.AllowAbort = false;
                    this.SetProgressObject(this.ProgressObject);
                }
                finally
                {
                    if (eventHandler != null)
                    {
                        eventHandler.StateChange -= this.DataTransferProgressEvent;
                        eventHandler.Dispose();
                    }
                }

                ((RestoreRetrospective)this.Job.OperationRetrospective).RestoredVirtualMachineSystemId = this.vmwareRestoreProvider.GetRestoredVirtualMachineId();

                // Reached only after the restored VM id has been stored; any earlier exception
                // leaves this false for ReleaseRestore.
                restoredSuccess = true;
            }
            finally
            {
                // A failure while closing the timer is logged, so releasing the restore still
                // happens.
                try
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Closing keep alive timer");
                    esxiSessionKeepAliveTimer.Stop();
                    esxiSessionKeepAliveTimer.Dispose();
                }
                catch (Exception e) { this.Log(MethodInfo.GetCurrentMethod().Name, "Keep alive timer could not be closed", e); }

                try
                {
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Releasing restore");
                    this.vmwareRestoreProvider.ReleaseRestore(restoredSuccess);
                    this.Log(MethodInfo.GetCurrentMethod().Name, "Done");
                }
                catch (Exception ex)
                {
                    // On a failed restore a release error is only logged, letting the original
                    // exception propagate instead of being replaced.
                    if (restoredSuccess)
                    {
                        // Throw the exception here since the success is contingent on the release working
                        throw;
                    }

                    this.Log(MethodInfo.GetCurrentMethod().Name, "ADDITIONAL ERROR WHEN RELEASING RESTORE", ex);
                }
            }
        }

        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // Runs on a thread-pool thread each time the ten-minute interval elapses during the
            // transfer.
            this.vmwareRestoreProvider.GetServerTime();
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Forwards the dedup layer's progress object to the job's progress.
            this.SetProgressObject(args.Progress);
        }
    }
}
