/*
 * Restores an offsite VM backup onto a Proxmox host. PlatformSpecificCalls reads the restore
 * parameters, downloads the backed-up VM configuration into memory and builds a
 * ProxmoxRestoreOpera over an SSH password connection, which RestoreFiles then relies on.
 * RestoreFiles checks free space, has the opera create the empty VM, opens one restore stream per
 * included disk and hands those streams to the secondary restore operation as targets, then lets
 * the opera finish the VM. Progress the opera reports per disk is merged into the controller's
 * ProgressObject, and disk failures come back through DiskRestoreFailure as warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lannoto.Base.Errors;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Progressing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Renci.SshNet;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    public class ProxmoxLocalSecondaryRestoreController : LocalSecondaryRestoreController
    {
        /// <summary>
        /// Trace source for the opera's own operation log. It is created per job in the constructor
        /// and disposed in OnStartDoWorkCompleted together with the errors collected for the job.
        /// </summary>
        private ITraceSource OperaTracer;

        /// <summary>
        /// Assigned by PlatformSpecificCalls, then used and disposed by RestoreFiles. It stays null
        /// until PlatformSpecificCalls has run.
        /// </summary>
        private IRestoreOpera _proxmoxRestoreOpera;

        /// <summary>
        /// Fetched from optionsManager on every access rather than cached.
        /// </summary>
        protected IProxmoxControllerOptions ProxmoxOptions => optionsManager.GetOption<IProxmoxControllerOptions>();

        public ProxmoxLocalSecondaryRestoreController(Job job, IProviderFactory providerFactory, ILogProvider logProvider)
            : base(job, providerFactory, logProvider)
        {
            OperaTracer = ControllerTraceManager.CreateOperationControllerTraceSource(this, job, ControllerTraceManager.TracerTypes.Operation);
        }

        protected override void PlatformSpecificCalls()
        {
            HostBase restoreHost = ((RestoreParameters)OffsiteRestoreParameters).RestoreToHost;
            UserAccountCredential hostCredential = (UserAccountCredential)restoreHost.Credentials;
            // Only the first configured port is used. With an empty port list, FirstOrDefault
            // yields 0.
            PasswordConnectionInfo connectionInfo = new PasswordConnectionInfo(restoreHost.HostAddress, restoreHost.HostPorts.FirstOrDefault(), hostCredential.Username, hostCredential.Password);

            // Disk file names for the opera. Excluded files and the configuration entry are left
            // out, the same filter RestoreFiles applies when it opens the restore streams.
            List<string> relativePathList = (from f in RestoreData.BackupHistory.Files
                where !f.Excluded && f.Key != FileAndFolderNames.ConfigPath
                select f.BackupFileName).ToList();

            using (new MemoryStream())
            using (MemoryStream configStream = new MemoryStream())
            {
                // The configuration is read fully into memory and rewound, so the opera reads it
                // from the start.
                SecondaryRestoreOperation.DownloadConfigFile(configStream, "PMX");
                configStream.Position = 0;

                _proxmoxRestoreOpera = new ProxmoxRestoreOpera(
                    connectionInfo,
                    restoreHost.HostName,
                    ((RestoreParameters)OffsiteRestoreParameters).NewRestoreVmName,
                    configStream,
                    relativePathList,
                    ((RestoreParameters)OffsiteRestoreParameters).DataStoreName,
                    ((RestoreParameters)OffsiteRestoreParameters).DisableNicCard,
                    ProxmoxOptions,
                    DiskRestoreFailure,
                    OperaTracer
                );

                Tracer.Info("Got provider ProxmoxRestoreOpera", this, "PlatformSpecificCalls");
            }
        }

        protected override void RestoreFiles()
        {
            Tracer.Info("Entered RestoreFiles...", this, "RestoreFiles");
            CheckControllerAbort();
            try
            {
                // Runs before PrepareRestore, so a host without enough room fails before the empty
                // VM is created.
                FreeSpaceHelper.CheckFreeSpace(ProviderFactory, _proxmoxRestoreOpera, ((RestoreParameters)OffsiteRestoreParameters), RestoreData.BackupHistory.Files);

                Tracer.Info("Preparing restore...", this, "RestoreFiles");
                _proxmoxRestoreOpera.PrepareRestore(out var performHostOfflineWorkaround);

                Tracer.Debug($"Created empty VM with ID {_proxmoxRestoreOpera.VmId}", this, "RestoreFiles");
                // When PrepareRestore reports that the host-offline workaround was applied, the
                // job records a warning instead of failing.
                if (performHostOfflineWorkaround)
                {
                    var warningMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID, ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning);
                    AddErrorMessage(warningMessage);
                }

                Tracer.Info("Starting to process file list...", this, nameof(RestoreFiles));
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                // Total starts at 0. The disk loop below adds each capacity, and the progress
                // callback later overwrites it with the composite maximum.
                ProgressObject.Total = 0;
                ProgressObject.FileTotal = RestoreData.BackupHistory.Files.Count(file => file.Key != FileAndFolderNames.ConfigPath);
                SetProgressObject(ProgressObject);

                List<Contracts.Data.DataTransfer.Dedup.Stores.ITargetDescriptor> descriptors = new List<Contracts.Data.DataTransfer.Dedup.Stores.ITargetDescriptor>();
                var restoredFiles = RestoreData.BackupHistory.Files.Where(file => (file.Key != FileAndFolderNames.ConfigPath) && !file.Excluded);

                var compositeActivities = new List<CompositeProgressTracker<ProxmoxActivity>.ContributionInfo>();
                // Each included disk contributes two activities, both sized by its capacity: the
                // upload, given 9 as third argument, and the zero-out pass, given 1. Two disks
                // therefore give four entries, which the composite tracker combines into one
                // Current/Maximum pair.
                foreach (var file in restoredFiles)
                {
                    // The opera reports each disk's upload as (Restore, the name CreateRestoreStream is given).
                    var activity = new ProxmoxActivity(ProxmoxActivity.Operations.Restore, file.BackupFileName);
                    compositeActivities.Add(new CompositeProgressTracker<ProxmoxActivity>.ContributionInfo(activity, file.OriginalDiskCapacity, 9));
                    var zeroActivity = new ProxmoxActivity(ProxmoxActivity.Operations.ZeroOut, file.SourceFilePath);
                    compositeActivities.Add(new CompositeProgressTracker<ProxmoxActivity>.ContributionInfo(zeroActivity, file.OriginalDiskCapacity, 1));
                }

                var extraInfo = new ProxmoxActivity(ProxmoxActivity.Operations.Nothing, null);
                // Copies the combined progress into ProgressObject. Progress<T> runs this on the
                // captured synchronization context or the thread pool, not on the thread that
                // reports.
                var reportProgress = new Progress<ActivityProgress<ProxmoxActivity>>(activityProgress =>
                {
                    ProgressObject.Current = (long)activityProgress.Current;
                    ProgressObject.Total = (long)activityProgress.Maximum;
                    SetProgressObject(ProgressObject);
                });

                var compositeProgress = new CompositeProgressTracker<ProxmoxActivity>(compositeActivities.ToArray(), extraInfo, reportProgress);
                var progressTracer = new ActivityProgressTracer<ProxmoxActivity>(Formats.ByteQuantity);

                // Builds a reporter per activity. An outer tracker with a one-second interval
                // forwards into a fork that feeds both the composite total and an inner tracker.
                // That inner tracker writes byte-formatted progress to the tracer once a minute.
                Func<ProxmoxActivity, IProgress<ActivityProgress<ProxmoxActivity>>> CreateActivityProgress = activity =>
                {
                    var activityTracker = new TimedProgressTracker<ProxmoxActivity>(activity, progressTracer)
                    {
                        ReportInterval = TimeSpan.FromMinutes(1)
                    };

                    var timelessPairs = new ProgressFork<ActivityProgress<ProxmoxActivity>>(
                            compositeProgress,
                            activityTracker
                        );

                    return new TimedProgressTracker<ProxmoxActivity>(activity, new TimelessAdapter<ProxmoxActivity>(timelessPairs))
                    {
                        ReportInterval = TimeSpan.FromSeconds(1)
                    };
                };

                foreach (var restoreFile in RestoreData.BackupHistory.Files.Where(file => file.Key != FileAndFolderNames.ConfigPath && !file.Excluded))
                {
                    CheckControllerAbort();

                    Tracer.Info("Processing restore of file: " + restoreFile.SourceFilePath, this, nameof(RestoreFiles));

                    // The ProgressSplitter is built from CreateActivityProgress, so what the opera
                    // reports for this disk reaches the reporters above. The token lets
                    // cancellation reach the opera's upload.
                    var diskStream = _proxmoxRestoreOpera.CreateRestoreStream(restoreFile.BackupFileName, restoreFile.OriginalDiskCapacity, new ProgressSplitter<ProxmoxActivity>(CreateActivityProgress), cancellationTokenSource.Token);

                    // Pairs the open stream with the disk's source path and key.
                    // OpenDestinationStream receives these descriptors along with each source file
                    // the restore operation handles.
                    var simpleTargetDescriptor = new SimpleTargetDescriptor(diskStream, restoreFile.SourceFilePath, restoreFile.Key);
                    descriptors.Add(simpleTargetDescriptor);
                    ProgressObject.Total += restoreFile.OriginalDiskCapacity;
                }

                var context = new Providers.Deduplication.Stores.Contexts.RestoreContext(
                    RestoreControllerOptions.MaximumCorruptedBlocks,
                    ((RestoreParameters)OffsiteRestoreParameters).SandboxRestore == false ? AddCorruptionWarning : (Action)null);

                ProgressObject.AllowAbort = true;
                ProgressObject.ShowMarquee = false;
                SetProgressObject(ProgressObject);

                ControlEvents controlEvents = null;
                try
                {
                    // State changes are routed to DataTransferProgressEvent only while
                    // RestoreEntity runs. The finally block detaches and disposes the events even
                    // if the transfer throws.
                    controlEvents = new ControlEvents(this, RestoreDescriptor.Logger);
                    controlEvents.StateChange += DataTransferProgressEvent;

                    Tracer.Info("Starting VM Offsite Restore", this, "RestoreFiles");
                    SecondaryRestoreOperation.RestoreEntity(sourceFile => OpenDestinationStream(sourceFile, descriptors), true, true);
                    Tracer.Info("VM Restored successfully", this, "RestoreFiles");
                }
                finally
                {
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }

                // Reached only after a successful transfer. On any exception the VM is not
                // finished, and the opera is only disposed.
                _proxmoxRestoreOpera.FinishRestore(cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                // Logs the unwrapped exception, then rethrows the original with its stack trace
                // intact.
                Tracer.Warn("Failed restore VM", WrappedException.Unwrap(e), this, "RestoreFiles");
                throw;
            }
            finally
            {
                // Disposes the opera on success and failure alike. The null check covers a run
                // where it was never assigned.
                _proxmoxRestoreOpera?.Dispose();
            }
        }

        /// <summary>
        /// Callback the opera gets for a disk that could not be restored. While an abort is pending
        /// nothing is added, so cancelling produces no per-disk device warnings.
        /// </summary>
        private void DiskRestoreFailure(string deviceName)
        {
            if (!IsAbortPending())
            {
                AddErrorMessage(new ProxmoxException(ProxmoxException.Codes.DeviceRestoreError, deviceName), ErrorMessageOperationType.OffsiteRestoreError, ErrorMessageSeverity.Warning);
            }
        }

        protected override void OnStartDoWorkCompleted(BaseOperationResult result, Exception exception)
        {
            // Closes the opera trace source with the job's collected errors before the base
            // completion handling runs.
            ControllerTraceManager.DisposeOperationControllerTraceSource(OperaTracer, GetErrors());
            base.OnStartDoWorkCompleted(result, exception);
        }
    }
}
