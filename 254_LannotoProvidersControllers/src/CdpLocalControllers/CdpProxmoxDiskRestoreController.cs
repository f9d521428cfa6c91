/*
 * Restores chosen disks from one backup version to a Proxmox host. The pre-restore step cuts
 * RestoreFileList down to the disks picked in DiskRestoreParameters and records each disk's size,
 * destination and backup file name. The main step opens a store entity session and a restore
 * session, and reads the VM config into memory to build a ProxmoxRestoreOpera. It then checks free
 * space, prepares the disk restore and streams every non-config backup file into RestoreDevice,
 * folding per-disk progress into the shared ProgressObject. Device failures reported back by the
 * opera become warnings unless an abort is pending, and the operation tracer is closed when the
 * work completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.WindowsAgent.Providers.Common;
using System.Reactive.Linq;
using Lannoto.Base.Errors;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Progressing;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Providers.OffsiteServer.Client;
using Lannoto.Store.Contracts;
using Lannoto.Store.OnePass;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Renci.SshNet;
using Lannoto.Common.DataTransfer;
using Polly;
using System.Reactive.Concurrency;
using Renci.SshNet.Sftp;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Proxmox overrides of the base restore steps; MainRestoreOperations reads backupDisksInfo and
    /// _selectedDestinationPath, so PlatformSpecificPreRestoreOperations must have filled them
    /// first.
    /// </summary>
    public class CdpProxmoxDiskRestoreController : CdpBaseRestoreController
    {
        protected const bool SkipCorruption = true;
        protected readonly List<string> restoredFileList;

        /// <summary>
        /// Created inside MainRestoreOperations for each run and disposed in that method's finally
        /// block, so it is only usable while the main restore step runs.
        /// </summary>
        private ProxmoxRestoreOpera _proxmoxRestoreOpera;
        /// <summary>
        /// Keyed by disk source path; the tuple holds the backup file's final size, the chosen
        /// destination path and the backup file name. Its keys become the restore targets passed to
        /// the opera, and Dictionary.Add throws if the same source path is selected twice.
        /// </summary>
        protected readonly Dictionary<string, LannotoTuple<long, string, string>> backupDisksInfo;
        /// <summary>
        /// Separate operation-level tracer handed to the opera; it is released in
        /// OnStartDoWorkCompleted together with the collected errors.
        /// </summary>
        protected ITraceSource OperaTracer;
        /// <summary>
        /// Taken from the first selected disk only; this one path is used for the free-space check
        /// and for PrepareDiskRestore, whatever other disks chose.
        /// </summary>
        private string _selectedDestinationPath;

        /// <summary>
        /// Read from optionsManager on each access rather than cached.
        /// </summary>
        protected IProxmoxControllerOptions ProxmoxOptions => optionsManager.GetOption<IProxmoxControllerOptions>();

        public CdpProxmoxDiskRestoreController(Vmb.SharedContracts.Data.Jobs.Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, ILogProvider logProvider) : base(job, providerFactory, driveSharing, logProvider)
        {
            // Created in the constructor so it exists before any restore step hands it to the
            // opera or disposal needs it.
            OperaTracer = ControllerTraceManager.CreateOperationControllerTraceSource(this, Job, ControllerTraceManager.TracerTypes.Operation);
            restoredFileList = new List<string>();
            backupDisksInfo = new Dictionary<string, LannotoTuple<long, string, string>>();
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Fresh list holding only the selected disks, in DiskList order.
            var restorefileList = new List<BackupFile>();

            // Depends on the enumeration order of DiskList; with two disks going to different
            // paths, only the first one's path is kept here.
            _selectedDestinationPath = DiskRestoreParameters.DiskList.FirstOrDefault().Value.SelectedDestinationPath;
            foreach (var disk in DiskRestoreParameters.DiskList)
            {
                Tracer.Info($"Selected Disk Source Path: {disk.Key} Destination Path: {disk.Value.SelectedDestinationPath}");

                // Each selected disk is matched to its backup file by exact, case-sensitive
                // equality of SourceFilePath with the disk key.
                var restoreFile = RestoreFileList.FirstOrDefault(x => x.SourceFilePath.Equals(disk.Key));
                backupDisksInfo.Add(disk.Key, new LannotoTuple<long, string, string>(restoreFile.FinalSize, disk.Value.SelectedDestinationPath, restoreFile.BackupFileName));
                restorefileList.Add(restoreFile);
            }

            // Replacing the list drops unselected files, so the free-space check and the per-file
            // restore loop see only chosen disks.
            RestoreFileList = restorefileList;
        }

        /// <summary>
        /// The restore of all files of the chosen Job Version is done here
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Tracer.Info("Main restore operations...");

            // Total is zeroed because the byte total is unknown until the composite tracker
            // reports its maximum.
            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject);

            var sblInputParameters = new EntitySessionOperationDescriptor(
                JobId,
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                SblBackupLocation,
                SblRealmId,
                Entity,
                "VMB9",
                SessionType.Restore,
                SblEncKey,
                false,
                true,
                RestorePreloadedConfig.StoreServiceDetails.Address);

            var restoreSessionDescriptor = new RestoreOperationDescriptor(JobId,
                Job.StoreAuthToken,
                Job.OperationTimeUtc,
                Entity,
                RestoreParameters.VersionTime,
                true,
                RestorePreloadedConfig.StoreServiceDetails.Address);

            // Source paths of the selected disks, telling the opera which devices from the config
            // to recreate.
            var restoreTargets = backupDisksInfo.Select(x => x.Key).ToList();
            // A missing name falls back to a UTC timestamp, for example
            // VellarelDiskRestore-2024-03-05-14-07-09, so repeated restores get distinct names
            // down to the second.
            RestoreParameters.NewRestoreVmName = RestoreParameters.NewRestoreVmName
                ?? $"VellarelDiskRestore-{DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss")}";


            // The entity session encloses the restore session, so the restore session is disposed
            // first and the entity session last.
            using (var sblClientSession = inception.StartEntitySession(sblInputParameters, cancellationTokenSource.Token))
            {
                var sblRestoreSession = inception.CreateStoreRestoreSession(restoreSessionDescriptor);
                using (sblRestoreSession)
                {
                    var storeSession = sblRestoreSession.Component;
                    // The restore session must be started before the config file or any backup
                    // stream is read from it.
                    storeSession.StartRestoreSession();

                    HostBase selectedHost = RestoreParameters.RestoreToHost;
                    // A hard cast: a host whose credentials are not UserAccountCredential throws
                    // InvalidCastException here, before anything is written.
                    var hostCredentials = (UserAccountCredential)selectedHost.Credentials;
                    // Only the first configured host port is used; FirstOrDefault gives 0 when the
                    // list is empty.
                    var connectionInfo = new PasswordConnectionInfo(selectedHost.HostAddress, selectedHost.HostPorts.FirstOrDefault(),
                        hostCredentials.Username, hostCredentials.Password);

                    using (var qemuConfigStream = new MemoryStream())
                    {
                        Tracer.Info("Retrieved config stream from file");
                        storeSession.TransferVmConfigFile(qemuConfigStream, "PMX", SblEncKey);
                        Tracer.Info("Retrieved config stream");

                        Tracer.Info("Getting restore provider...");
                        // Rewound because TransferVmConfigFile leaves the position at the end of
                        // what it wrote, and the opera must read the config from the start.
                        qemuConfigStream.Position = 0;
                        // Built inside the using block, so the config stream is disposed as soon
                        // as the constructor returns.
                        _proxmoxRestoreOpera = new ProxmoxRestoreOpera(connectionInfo,
                                                                       selectedHost.HostName,
                                                                       RestoreParameters.NewRestoreVmName,
                                                                       qemuConfigStream,
                                                                       restoreTargets,
                                                                       RestoreParameters.DataStoreName,
                                                                       RestoreParameters.DisableNicCard,
                                                                       ProxmoxOptions,
                                                                       DiskRestoreFailure,
                                                                       OperaTracer);
                    }

                    // Runs after the opera exists and before any device is prepared or written.
                    FreeSpaceHelper.CheckFreeSpace(ProviderFactory, _proxmoxRestoreOpera, _selectedDestinationPath,
                        RestoreParameters, RestoreFileList);

                    CheckControllerAbort();

                    try
                    {
                        Tracer.Info("Preparing restore...");
                        // nicWarning reports a network card issue found while preparing; it
                        // becomes a warning below rather than stopping the restore.
                        _proxmoxRestoreOpera.PrepareDiskRestore(_selectedDestinationPath, out var nicWarning);

                        if (nicWarning)
                        {
                            // Severity Warning keeps the restore going while still listing the NIC
                            // message among the job's errors.
                            AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now,
                                new Exception("ALTERR_VMWARE_RESTORE_NIC_WARNING"), Job.ID, ErrorMessageOperationType.RestoreError,
                                ErrorMessageSeverity.Warning, false));
                        }

                        Tracer.Info("Starting to process file list...");

                        ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                        ProgressObject.Current = 0;
                        SetProgressObject(ProgressObject);

                        ControlEvents progressEvents = null;
                        try
                        {
                            // Subscribed only for the transfer phase; the finally below
                            // unsubscribes even when a device restore throws.
                            progressEvents = new ControlEvents(this, Logger);
                            progressEvents.StateChange += DataTransferProgressEvent;
                            ProgressObject.AllowAbort = true;
                            ProgressObject.ShowMarquee = false;
                            SetProgressObject(ProgressObject);

                            var sourceFiles = storeSession.GetBackupVersionMappingFile().GetSourceFiles();
                            // Each non-config disk contributes to overall progress according to
                            // its OriginalDiskCapacity, so a 100 GB disk moves the bar about four
                            // times as much as a 25 GB one.
                            var subActivities = RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath).Select(file =>
                            {
                                var subActivity = new ProxmoxActivity(
                                    ProxmoxActivity.Operations.ProxmoxRestoreOperation,
                                    file.SourceFilePath
                                );
                                return new CompositeProgressTracker<ProxmoxActivity>.ContributionInfo(
                                    subActivity,
                                    file.OriginalDiskCapacity,
                                    9);
                            });

                            var compositeActivity = new ProxmoxActivity(
                                ProxmoxActivity.Operations.ProxmoxRestoreAll,
                                detail: null
                            );
                            // Combined progress from all disks is written straight into
                            // ProgressObject as current and maximum bytes.
                            var compositeProgress = new CompositeProgressTracker<ProxmoxActivity>(
                                subActivities.ToArray(),
                                compositeActivity,
                                new Progress<ActivityProgress<ProxmoxActivity>>((activityProgress) =>
                                {
                                    ProgressObject.Current = (long)activityProgress.Current;
                                    ProgressObject.Total = (long)activityProgress.Maximum;
                                    SetProgressObject(ProgressObject);
                                })
                            );
                            // Formats traced values as byte quantities for the minute-level log
                            // reporter.
                            var progressTracer = new ActivityProgressTracer<ProxmoxActivity>(Formats.ByteQuantity);

                            // Each activity's progress goes to a one-minute trace reporter, to the
                            // composite tracker and to a one-second timing tracker, so the UI gets
                            // combined values while the log stays sparse.
                            IProgress<ActivityProgress<ProxmoxActivity>> ProgressMapper(ProxmoxActivity activity) => new TimedProgressTracker<ProxmoxActivity>(activity, progressTracer) {
                                ReportInterval = TimeSpan.FromMinutes(1),
                            } | compositeProgress | new TimedProgressTracker<ProxmoxActivity>(activity) {
                                ReportInterval = TimeSpan.FromSeconds(1),
                            };

                            // Same config-path filter as the progress setup, so the sub-activities
                            // and the files restored line up one to one.
                            foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                            {
                                // An abort is checked between disks; inside a disk, cancellation
                                // relies on the token passed to RestoreDevice.
                                CheckControllerAbort();

                                // A new splitter per disk, so each device gets its own activities
                                // routed through ProgressMapper.
                                var progressSplitter = new ProgressSplitter<ProxmoxActivity>(ProgressMapper);

                                // Single throws if the version mapping has no entry, or more than
                                // one entry, with this backup file name.
                                using (var restoreStream = new OnePassStream(storeSession,
                                    sourceFiles.Where(f => f.Filename == restoreFile.BackupFileName).Single(),
                                    SblEncKey))
                                {
                                    _proxmoxRestoreOpera.RestoreDevice(
                                        restoreFile.BackupFileName,
                                        restoreStream,
                                        progressSplitter,
                                        cancellationTokenSource.Token
                                    );
                                }
                            }

                            // After the last disk the UI goes back to an indeterminate bar and
                            // aborting is no longer offered.
                            ProgressObject.ShowMarquee = true;
                            ProgressObject.AllowAbort = false;
                            SetProgressObject(ProgressObject);
                        }
                        finally
                        {
                            // Null only if ControlEvents construction threw, in which case there
                            // is nothing to unsubscribe.
                            if (progressEvents != null)
                            {
                                progressEvents.StateChange -= DataTransferProgressEvent;
                                progressEvents.Dispose();
                            }
                        }

                        ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId = _proxmoxRestoreOpera.GetRestoredVirtualMachineId();

                    }
                    finally
                    {
                        // Null-conditional because an exception before or during opera
                        // construction, such as in the config transfer, leaves the field unset.
                        _proxmoxRestoreOpera?.Dispose();
                    }
                }
            }
        }

        protected void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        protected override BaseOperationResult BuildOperationResult(BaseResult result, bool warningIcon = false)
        {
            // Builds on the base result and only overrides the processed count.
            var operationResult = base.BuildOperationResult(result, warningIcon);

            if (result == BaseResult.Success)
            {
                // On success the count is the number of selected disks, e.g. three disks gives 3;
                // DiskRestoreParameters may be null, leaving the base value.
                if (DiskRestoreParameters != null)
                    operationResult.FilesProcessedCount = DiskRestoreParameters.DiskList.Count;
            }
            else
            {
                // Any non-success result reports zero files, even if some disks were written.
                operationResult.FilesProcessedCount = 0;
            }

            return operationResult;
        }

        /// <summary>
        /// Do any activities like synchronising or other stuff after the restore operation was executed
        /// </summary>
        protected override void PostRestoreOperations()
        {
            Tracer.Info("Post restore operations...");
            // Switches the UI to the completing phase with an indeterminate bar, no abort and a
            // zero file total.
            ProgressObject.CurrentSubOperationCode = "COMPLETING";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            ProgressObject.FileTotal = 0;
            SetProgressObject(ProgressObject);
        }

        protected override void OnStartDoWorkCompleted(BaseOperationResult result, Exception exception)
        {
            // The operation tracer is disposed with the collected errors before the base
            // completion runs.
            ControllerTraceManager.DisposeOperationControllerTraceSource(OperaTracer, GetErrors());
            base.OnStartDoWorkCompleted(result, exception);
        }

        /// <summary>
        /// Callback given to the opera, called with the name of a device whose restore failed.
        /// </summary>
        private void DiskRestoreFailure(string deviceName)
        {
            // Failures that happen while an abort is pending are not recorded, so a user abort
            // does not add a device error.
            if (IsAbortPending())
                return;

            // Recorded as a warning naming the failed device, with the restore error operation
            // type.
            AddErrorMessage(new ProxmoxException(ProxmoxException.Codes.DeviceRestoreError, deviceName),
                ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning);
        }
    }
}
