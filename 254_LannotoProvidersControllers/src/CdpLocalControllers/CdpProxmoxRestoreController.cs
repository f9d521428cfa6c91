/*
 * Restores a backed-up Proxmox virtual machine from the store onto a target host. The restore
 * method opens an entity session and then a store restore session, and reads the VM config into
 * memory. It builds a ProxmoxRestoreOpera over an SSH password connection and checks free space.
 * The opera then prepares an empty VM, and each disk is streamed from the store into it while a
 * composite tracker folds per-disk progress into one overall UI figure. After the opera finishes,
 * the method records the restored VM id. The operation tracer is created in the constructor and
 * disposed once the work completes.
 */
namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    using Polly;
    using Polly.Retry;
    using Polly.Wrap;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Lannoto.Common.Castle;
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Tracing.Attributes;
    using Lannoto.Common.Utils.Progressing;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces.OptionSupport;
    using Lannoto.Providers.Controllers.Helpers;
    using Lannoto.Providers.CoreStuff;
    using Lannoto.Providers.Proxmox.Contracts;
    using Lannoto.Providers.Proxmox.Errors;
    using Lannoto.Providers.TracingLogProvider;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.OnePass;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Resources.Strings;
    using Lannoto.Providers.Proxmox.Opera;
    using Renci.SshNet;

    public class CdpProxmoxRestoreController : CdpBaseRestoreController
    {
        const bool skipCorruption = true;        
        /// <summary>
        /// Set during MainRestoreOperations and disposed in that method's finally block, so it is
        /// only usable inside one restore run.
        /// </summary>
        private IRestoreOpera _proxmoxRestoreOpera;
        /// <summary>
        /// A separate operation-level trace source handed to the opera; it lives from construction
        /// until OnStartDoWorkCompleted releases it.
        /// </summary>
        private ITraceSource OperaTracer;
        /// <summary>
        /// Fetched from optionsManager on every access rather than cached.
        /// </summary>
        protected IProxmoxControllerOptions ProxmoxOptions => optionsManager.GetOption<IProxmoxControllerOptions>();

        public CdpProxmoxRestoreController(Lannoto.Vmb.SharedContracts.Data.Jobs.Job job, Contracts.Interfaces.IProviderFactory providerFactory, Contracts.Interfaces.DriveSharing.IDriveSharing driveSharing, Contracts.Interfaces.Logging.ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, logProvider)
        {
            OperaTracer = ControllerTraceManager.CreateOperationControllerTraceSource(this, Job, ControllerTraceManager.TracerTypes.Operation);
        }

        protected override void MainRestoreOperations()
        {
            Tracer.Info("Main restore operations...");

            // Total is zeroed because no disk sizes are known until the composite tracker is built
            // further down.
            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject);

            // Describes which restore version of Entity to read (RestoreParameters.VersionTime)
            // and which store address to talk to.
            var roh = new RestoreOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, Entity, RestoreParameters.VersionTime, true,RestorePreloadedConfig.StoreServiceDetails.Address);
            var seh = new EntitySessionOperationDescriptor(JobId, Job.StoreAuthToken, Job.OperationTimeUtc, SblBackupLocation, SblRealmId, Entity, "VMB9", SessionType.Restore, SblEncKey, false, true, RestorePreloadedConfig.StoreServiceDetails.Address);
            // The entity session is opened before the restore session and, through the nested
            // usings, outlives it; both stay open for every disk transfer below.
            using (inception.StartEntitySession(seh, cancellationTokenSource.Token))
            using (var componentWrapper = inception.CreateStoreRestoreSession(roh))
            {
                var storeRestoreSession = componentWrapper.Component;
                // The session must be started before the config or any disk data can be
                // transferred from it.
                storeRestoreSession.StartRestoreSession();

                using (var outStream = new MemoryStream())
                {
                    Tracer.Info("Retrieved config stream from file");

                    // Writes the VM config file from the store into the in-memory stream, using
                    // the session's encryption key.
                    storeRestoreSession.TransferVmConfigFile(outStream, "PMX", SblEncKey, false);
                    // Rewinds the stream so the opera reads the config from its first byte instead
                    // of from the end left by the write.
                    outStream.Position = 0;

                    Tracer.Info("Retrieved config stream");
                    Tracer.Info("Getting restore provider...");

                    var restoreToHost = RestoreParameters.RestoreToHost;
                    var userAccountCredential = (Vmb.SharedContracts.Data.Config.UserAccountCredential)restoreToHost.Credentials;
                    // Only the first listed port is used; with no ports FirstOrDefault yields 0.
                    var connectionInfo = new PasswordConnectionInfo(restoreToHost.HostAddress, restoreToHost.HostPorts.FirstOrDefault(),
                        userAccountCredential.Username, userAccountCredential.Password);

                    // Names of every non-excluded backed-up file except the config entry; the
                    // opera receives these as the disks it will restore.
                    var restoreFilesEntryNames = BackupHistoryEntry.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList();

                    _proxmoxRestoreOpera = new ProxmoxRestoreOpera(connectionInfo, restoreToHost.HostName, RestoreParameters.NewRestoreVmName,
                        outStream, restoreFilesEntryNames, RestoreParameters.DataStoreName, RestoreParameters.DisableNicCard,ProxmoxOptions,DiskRestoreFailure, OperaTracer);

                    Tracer.Info("Got provider ProxmoxRestoreOpera");
                }                

                // Abort is checked before free-space checks and VM creation, so a cancelled job
                // leaves nothing created on the host.
                CheckControllerAbort();

                try
                {
                    FreeSpaceHelper.CheckFreeSpace(ProviderFactory, _proxmoxRestoreOpera, RestoreParameters, RestoreFileList);

                    Tracer.Info("Preparing restore...");

                    bool needToSkipNicCreation;

                    // Creates the empty target VM; the out flag reports that NIC creation was
                    // skipped, which is surfaced below as a warning rather than a failure.
                    _proxmoxRestoreOpera.PrepareRestore(out needToSkipNicCreation);

                    Tracer.Debug($"Created empty VM with ID {_proxmoxRestoreOpera.VmId}");

                    if (needToSkipNicCreation)
                    {
                        AddErrorMessage(new ProxmoxException(ProxmoxException.Codes.RestoreNicWarning),
                            ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning, suppressWarningIcon: true);
                    }

                    Tracer.Info("Starting to process file list...");

                    ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                    ProgressObject.Current = 0;
                    SetProgressObject(ProgressObject);

                    ControlEvents controlEvents = null;
                    try
                    {
                        // Forwards control state changes to DataTransferProgressEvent for the
                        // duration of the disk loop; the finally block unsubscribes and disposes
                        // it.
                        controlEvents = new ControlEvents(this, Logger);
                        controlEvents.StateChange += DataTransferProgressEvent;

                        ProgressObject.AllowAbort = true;
                        ProgressObject.ShowMarquee = false;
                        SetProgressObject(ProgressObject);

                        var sourceFiles = storeRestoreSession.GetBackupVersionMappingFile().GetSourceFiles();
                        // Each disk adds two contributions of the same capacity, one for its
                        // restore with factor 9 and one for its cleanup with factor 1.
                        var fileSizes = new List<CompositeProgressTracker<ProxmoxActivity>.ContributionInfo>();
                        foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                        {
                            // The opera reports each disk's upload as (Restore, the name RestoreDevice is given).
                            var restoreProgressActivity =
                                new ProxmoxActivity(ProxmoxActivity.Operations.Restore, restoreFile.BackupFileName);
                            fileSizes.Add(new CompositeProgressTracker<ProxmoxActivity>.ContributionInfo(
                                restoreProgressActivity, restoreFile.OriginalDiskCapacity, 9));

                            // Cleanup progress is keyed by SourceFilePath, while restore progress
                            // is keyed by BackupFileName.
                            var cleanupActivity = new ProxmoxActivity(ProxmoxActivity.Operations.Cleanup,
                                restoreFile.SourceFilePath);
                            fileSizes.Add(new CompositeProgressTracker<ProxmoxActivity>.ContributionInfo(
                                cleanupActivity, restoreFile.OriginalDiskCapacity, 1));
                        }

                        var overallActivity = new ProxmoxActivity(ProxmoxActivity.Operations.Overall, null);
                        // Every composite update rewrites Current and Total on the shared progress
                        // object, casting both to long.
                        var uiProgress = new Progress<ActivityProgress<ProxmoxActivity>>(
                            (activityProgress) =>
                            {
                                ProgressObject.Current = (long)activityProgress.Current;
                                ProgressObject.Total = (long)activityProgress.Maximum;
                                SetProgressObject(ProgressObject);
                            });
                        var compositeProgress = new CompositeProgressTracker<ProxmoxActivity>(fileSizes.ToArray(), overallActivity, uiProgress);

                        // Formats progress amounts as byte quantities for the trace output.
                        var progressTracer = new ActivityProgressTracer<ProxmoxActivity>(Formats.ByteQuantity);

                        foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                        {
                            // Checked before each disk, so an abort takes effect between disks
                            // rather than mid-transfer.
                            CheckControllerAbort();

                            // For each activity the opera reports, a chain is built: an outer
                            // tracker throttled to one second feeds a fork. One branch is the
                            // composite UI tracker and the other a tracker that writes to
                            // progressTracer once per minute.
                            var fileProgress = new ProgressSplitter<ProxmoxActivity>(activity =>
                                new TimedProgressTracker<ProxmoxActivity>(activity,
                                    new TimelessAdapter<ProxmoxActivity>(new ProgressFork<ActivityProgress<ProxmoxActivity>>(compositeProgress,
                                        new TimedProgressTracker<ProxmoxActivity>(activity, progressTracer) { ReportInterval = TimeSpan.FromMinutes(1) })))
                                { ReportInterval = TimeSpan.FromSeconds(1) });

                            // Single throws if the mapping file holds no entry, or more than one,
                            // for this backup file name.
                            using (var tempFileStream = new OnePassStream(storeRestoreSession,
                                sourceFiles.Single(f => f.Filename == restoreFile.BackupFileName),
                                SblEncKey))
                            {
                                _proxmoxRestoreOpera.RestoreDevice(restoreFile.BackupFileName, tempFileStream,
                                    fileProgress, cancellationTokenSource.Token);
                            }
                        }

                        // Once all disks are written, progress switches to marquee and abort is
                        // disabled, so FinishRestore runs without interruption.
                        ProgressObject.ShowMarquee = true;
                        ProgressObject.AllowAbort = false;
                        SetProgressObject(ProgressObject);

                        _proxmoxRestoreOpera.FinishRestore(cancellationTokenSource.Token);
                    }
                    finally
                    {
                        // Null when the ControlEvents constructor threw, in which case there is
                        // nothing to unhook.
                        if (controlEvents != null)
                        {
                            controlEvents.StateChange -= DataTransferProgressEvent;
                            controlEvents.Dispose();
                        }
                    }

                    ((Vmb.SharedContracts.Data.Jobs.OperationRetrospective.RestoreRetrospective) Job.OperationRetrospective).RestoredVirtualMachineSystemId =
                        _proxmoxRestoreOpera.GetRestoredVirtualMachineId();
                }
                catch (Exception ex)
                {
                    // Logged here, then rethrown with the original stack so the base controller
                    // still sees the failure.
                    Tracer.Error("Restore failed", ex);
                    throw;
                }
                finally
                {
                    // Releases the opera on both success and failure paths.
                    _proxmoxRestoreOpera?.Dispose();
                }
            }
        }

        /// <summary>
        /// Passed to the opera as its per-disk failure callback; while an abort is pending the
        /// warning is suppressed, so a cancelled job does not report each interrupted disk as an
        /// error.
        /// </summary>
        private void DiskRestoreFailure(string deviceName)
        {
            if (!IsAbortPending())
            {
                AddErrorMessage(new ProxmoxException(ProxmoxException.Codes.DeviceRestoreError, deviceName),
                    ErrorMessageOperationType.RestoreError, ErrorMessageSeverity.Warning);
            }
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Disposes the operation tracer with the job's collected errors before letting the base
        /// class complete the work.
        /// </summary>
        protected override void OnStartDoWorkCompleted(Vmb.SharedContracts.Data.Controllers.BaseOperationResult result, Exception exception)
        {
            ControllerTraceManager.DisposeOperationControllerTraceSource(OperaTracer, GetErrors());
            base.OnStartDoWorkCompleted(result, exception);
        }
    }
}
