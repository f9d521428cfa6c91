/*
 * Restores the virtual disks of a cross-platform backup onto a Proxmox host reached over SSH.
 * PlatformSpecificPreRestoreOperations narrows RestoreFileList to virtual disk images.
 * MainRestoreOperations then opens an entity session and a store restore session, builds the
 * Proxmox restore opera from the target host's credentials and the restore parameters, checks free
 * space and prepares the restore. It then streams each disk from the store into a device named
 * from the VM id and disk index, and finishes the restore. Per-device failures reported back by
 * the opera become warnings through DiskRestoreFailure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Progressing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.OnePass;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Renci.SshNet;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Restore controller for restoring Cross-platform vm disk restore to Proxmox.
    /// </summary>
    public class CrossPlatformToProxmoxController : CdpProxmoxDiskRestoreController
    {
        #region local variables
        /// <summary>
        /// Created inside MainRestoreOperations and disposed in its outer finally; it is null
        /// before that method runs.
        /// </summary>
        private IRestoreOpera _proxmoxRestoreOpera; 
        #endregion

        /// <summary>
        /// Initialize cross-platform controller for restore
        /// </summary>
        public CrossPlatformToProxmoxController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, ILogProvider logProvider) 
            : base(job, providerFactory, driveSharing, logProvider)
        {
        }

        /// <summary>
        /// Keeps only files whose names end in a virtual disk extension, so the config file and any
        /// other entries are dropped before the main restore loops run.
        /// </summary>
        protected override void PlatformSpecificPreRestoreOperations()
        {
            var diskRestoreFiles = new List<BackupFile>();

            // Matching is by suffix and ignores case, so "disk0.VMDK" is kept while "vm.xml" is
            // removed.
            var filter = new[] { ".vhdx", ".vhd", ".avhdx", ".vmdk" };
            diskRestoreFiles.AddRange(RestoreFileList.Where(x => filter.Any(ext => x.BackupFileName.EndsWith(ext, 
                StringComparison.OrdinalIgnoreCase ))));
            RestoreFileList = diskRestoreFiles;

        }

        /// <summary>
        /// Runs the whole data phase inside nested store sessions: it builds the opera, prepares
        /// the target, streams every disk with weighted progress, finishes the restore and records
        /// the restored VM id.
        /// </summary>
        protected override void MainRestoreOperations()
        {
            Tracer.Info("Main restore operations...", this, "MainRestoreOperations");
            ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
            // The total stays zero until the composite tracker reports real byte counts from the
            // disk sizes.
            ProgressObject.Total = 0;
            SetProgressObject(ProgressObject, false);

            #region StoreSession

            RestoreOperationDescriptor restoreOperation = new RestoreOperationDescriptor(JobId, Job.StoreAuthToken,
                 Job.OperationTimeUtc, Entity, RestoreParameters.VersionTime, true,
                RestorePreloadedConfig.StoreServiceDetails.Address);

            EntitySessionOperationDescriptor entitySession = new EntitySessionOperationDescriptor(JobId, Job.StoreAuthToken,
                Job.OperationTimeUtc, SblBackupLocation, SblRealmId, Entity, "VMB9",
                SessionType.Restore, SblEncKey, false, true, RestorePreloadedConfig.StoreServiceDetails.Address);
            // Because of the nesting, the restore session is disposed before the entity session
            // that encloses it.
            using (IDisposable entitySessionIdentity = inception.StartEntitySession(entitySession, cancellationTokenSource.Token))
            {
                using (var storeRestoreSession = inception.CreateStoreRestoreSession(restoreOperation))
                {
                    var storeRestoreSessionComponent = storeRestoreSession.Component;
                    // in order to get entities list for restore
                    storeRestoreSessionComponent.StartRestoreSession();
                    #endregion

                    Tracer.Info("Getting restore provider...", this, "MainRestoreOperations");
                    var restoreToHost = RestoreParameters.RestoreToHost;
                    // The cast throws InvalidCastException if the host credentials are not a
                    // UserAccountCredential.
                    var uaCredential = (UserAccountCredential)restoreToHost.Credentials;
                    // Only the first configured port is used, and FirstOrDefault yields 0 when the
                    // list is empty.
                    var sshConnectionInfo = new PasswordConnectionInfo(restoreToHost.HostAddress, restoreToHost.HostPorts.FirstOrDefault(), uaCredential.Username, uaCredential.Password);
                    // Built from the backup history rather than RestoreFileList, so it leaves out
                    // only excluded entries and the config path, with no extension filter.
                    var restoreFiles = BackupHistoryEntry.Files.Where(f => !f.Excluded && f.Key != FileAndFolderNames.ConfigPath).Select(e => e.BackupFileName).ToList();
                    _proxmoxRestoreOpera = new ProxmoxCrossPlatformRestoreOpera(
                        sshConnectionInfo,
                        restoreToHost.HostName,
                        RestoreParameters.NewRestoreVmName,
                        restoreFiles,
                        RestoreParameters.DataStoreName,
                        RestoreParameters.DisableNicCard,
                        ProxmoxOptions, DiskRestoreFailure, OperaTracer);
                    Tracer.Info($"Got provider {_proxmoxRestoreOpera.GetType().Name}", this, "MainRestoreOperations");

                    // Gives a pending abort a chance to stop the job before the free-space check
                    // and preparation touch the host.
                    CheckControllerAbort();

                    try
                    {
                        FreeSpaceHelper.CheckFreeSpace(ProviderFactory, _proxmoxRestoreOpera, RestoreParameters, RestoreFileList);

                        Tracer.Info("Preparing restore...", this, "MainRestoreOperations");
                        // A changed NIC setting is reported as a warning and the restore
                        // continues.
                        _proxmoxRestoreOpera.PrepareRestore(out var nicSettingUpdated);
                        if (nicSettingUpdated)
                        {
                            AddErrorMessage(new Exception("ALTERR_PROXMOX_RESTORE_NIC_WARNING"), errorMessageOperationType: ErrorMessageOperationType.RestoreError,
                                errorMessageSeverity: ErrorMessageSeverity.Warning);
                        }

                        Tracer.Info("Starting to process file list...", this, "MainRestoreOperations");
                        ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                        ProgressObject.Current = 0;
                        SetProgressObject(ProgressObject, false);

                        // Declared outside the try so the finally block can unsubscribe and
                        // dispose it, or skip it if construction threw.
                        ControlEvents controlEvents = null;
                        try
                        {
                            controlEvents = new ControlEvents(this, Logger);
                            controlEvents.StateChange += DataTransferProgressEvent;

                            // Abort is allowed only while data is being transferred; it is
                            // switched off again before FinishRestore.
                            ProgressObject.AllowAbort = true;
                            ProgressObject.ShowMarquee = false;
                            SetProgressObject(ProgressObject, false);

                            // The mapping's source file names are used later to find the stored
                            // stream for each disk.
                            var sourceFiles = storeRestoreSessionComponent.GetBackupVersionMappingFile().GetSourceFiles();
                            var diskIndex = 0;
                            var contribInfos = new List<CompositeProgressTracker<ProxmoxActivity>.ContributionInfo>();
                            foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                            {
                                // This first pass only predicts device names to register progress
                                // activities; for VmId 105 and two disks it yields vm-105-disk-0
                                // and vm-105-disk-1.
                                var deviceName = $"vm-{_proxmoxRestoreOpera.VmId}-disk-{diskIndex++}";
                                var decompressDeviceActivity = new ProxmoxActivity(ProxmoxActivity.Operations.DecompressDeviceStream, deviceName);
                                // Each disk adds two activities sized by its original capacity, a
                                // decompress activity given weight 9 and an inject activity given
                                // weight 1.
                                contribInfos.Add(new CompositeProgressTracker<ProxmoxActivity>.ContributionInfo(decompressDeviceActivity,
                                    restoreFile.OriginalDiskCapacity, 9));

                                var injectActivity = new ProxmoxActivity(ProxmoxActivity.Operations.InjectDevice, deviceName);
                                contribInfos.Add(new CompositeProgressTracker<ProxmoxActivity>.ContributionInfo(injectActivity,
                                    restoreFile.OriginalDiskCapacity, 1));
                            }

                            var compositeActivity = new ProxmoxActivity(ProxmoxActivity.Operations.Restore, null);
                            // Progress<T> runs this callback through the SynchronizationContext
                            // captured when it was created, if there was one; it copies the
                            // aggregate values into ProgressObject.
                            var aggregateProgress = new Progress<ActivityProgress<ProxmoxActivity>>(activityProgress =>
                            {
                                ProgressObject.Current = (long)activityProgress.Current;
                                ProgressObject.Total = (long)activityProgress.Maximum;
                                SetProgressObject(ProgressObject, false);
                            });
                            var compositeProgress = new CompositeProgressTracker<ProxmoxActivity>(contribInfos.ToArray(), compositeActivity, aggregateProgress);

                            var progressTracer = new ActivityProgressTracer<ProxmoxActivity>(Formats.ByteQuantity);
                            // Builds the sink for one activity: reports are throttled to once a
                            // second and then forked to the composite tracker and to a tracer that
                            // logs at most once a minute.
                            IProgress<ActivityProgress<ProxmoxActivity>> progressForActivity(ProxmoxActivity activity)
                            {
                                var timedTracer = new TimedProgressTracker<ProxmoxActivity>(activity, progressTracer)
                                {
                                    ReportInterval = TimeSpan.FromMinutes(1)
                                };

                                var forkProgress = new ProgressFork<ActivityProgress<ProxmoxActivity>>(compositeProgress, timedTracer);
                                return new TimedProgressTracker<ProxmoxActivity>(activity, new TimelessAdapter<ProxmoxActivity>(forkProgress))
                                {
                                    ReportInterval = TimeSpan.FromSeconds(1)
                                };
                            }

                            // The index is reset so the device names match those registered in the
                            // first loop, which uses the same filter and order.
                            diskIndex = 0;
                            foreach (var restoreFile in RestoreFileList.Where(file => file.Key != FileAndFolderNames.ConfigPath))
                            {
                                CheckControllerAbort();
                                // Each disk gets its own splitter, which asks progressForActivity
                                // for a sink for every activity it reports.
                                var progress = new ProgressSplitter<ProxmoxActivity>(progressForActivity);

                                // Single throws unless exactly one source file name contains the
                                // backup file name; for example, both "a.vhdx" and "old_a.vhdx"
                                // contain "a.vhdx", so that pair would throw.
                                using (var restoreStream = new OnePassStream(storeRestoreSessionComponent, sourceFiles.Single(f => f.Filename.Contains(restoreFile.BackupFileName)), SblEncKey))
                                {
                                    string deviceName = $"vm-{_proxmoxRestoreOpera.VmId}-disk-{diskIndex++}";
                                    _proxmoxRestoreOpera.RestoreDevice(deviceName, restoreStream, progress, cancellationTokenSource.Token);
                                }
                            }

                            // Finishing reports no byte progress, so the marquee is shown instead
                            // of a percentage.
                            ProgressObject.ShowMarquee = true;
                            ProgressObject.AllowAbort = false;
                            SetProgressObject(ProgressObject, false);
                            _proxmoxRestoreOpera.FinishRestore(cancellationTokenSource.Token);
                        }
                        finally
                        {
                            // ControlEvents is null here when its constructor threw.
                            if (controlEvents != null)
                            {
                                controlEvents.StateChange -= DataTransferProgressEvent;
                                controlEvents.Dispose();
                            }
                        }

                        // Set the restored virtual machine system id into the job config for reporting
                        ((RestoreRetrospective)Job.OperationRetrospective).RestoredVirtualMachineSystemId =
                            _proxmoxRestoreOpera.GetRestoredVirtualMachineId();
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged and then rethrown with its original stack, so
                        // callers still see it.
                        Tracer.Error("Restore failed", ex, this, "MainRestoreOperations");
                        throw;
                    }
                    finally
                    {
                        ((IDisposable)_proxmoxRestoreOpera)?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Passed to the opera as its per-device failure callback, which turns a failed disk into a
        /// job warning.
        /// </summary>
        private void DiskRestoreFailure(string deviceName)
        {
            // While an abort is pending, device failures are expected, so no warning is added.
            if (IsAbortPending())
                return;

            // The warning names the failed device so the report shows which disk was not restored.
            AddErrorMessage(new ProxmoxException(ProxmoxException.Codes.DeviceRestoreError, deviceName),
                errorMessageOperationType: ErrorMessageOperationType.RestoreError, errorMessageSeverity: ErrorMessageSeverity.Warning);
        }
    }
}
