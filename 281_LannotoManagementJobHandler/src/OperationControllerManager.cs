/*
 * Chooses and builds the controller object that runs a management job, and assembles the preloaded
 * configuration that such a controller is given. GetOperationControllerInstance branches on the
 * job's operation type and, for most types, on the hypervisor type, then returns a new controller
 * wired with the injected dependencies. GetControllerConfiguration follows the same operation-type
 * split and sends each job to a private builder. Each builder opens its own configuration-database
 * session and unit of work, reads the rows it needs, verifies signed license keys through the
 * licensing provider, resolves encryption keys and returns a typed config. Some builders also
 * write into the job they are given: reset details go into its operation parameters, or store
 * details go into its existing preloaded config. GetVirtualMachineMovedHostName is independent of
 * both and reports a Hyper-V cluster node that differs from the job's recorded host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.VSS.Facade;
using Lannoto.Providers.Controllers;
using Lannoto.Providers.Controllers.CdpLocalControllers;
using Lannoto.Providers.Controllers.OffsiteControllers;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Management.Job.Handler
{
    /// <summary>
    /// Stateless apart from the injected dependencies, so any method can be called in any order and
    /// a new controller or config object is built on each call.
    /// </summary>
    public class OperationControllerManager : IOperationControllerManager
    {
        /// <summary>
        /// Passed to every controller, and it also supplies LicensingProvider, which the config
        /// builders use for key verification and DownloadId.
        /// </summary>
        private readonly IProviderFactory providerFactory;
        private readonly ISnapshotHandler snapshotHandler;
        /// <summary>
        /// Source of database sessions; every builder opens a session and a unit of work in nested
        /// using blocks and disposes both before it returns.
        /// </summary>
        private readonly IDatabaseProvider<IConfigurationUow> configurationProvider;
        /// <summary>
        /// Passed to the backup, restore, disk-restore, verification and cross-platform
        /// controllers, and to ActiveBackupLocationProvider for secondary and offsite copies.
        /// </summary>
        private readonly IDriveSharing driveSharing;
        private readonly IInstantBootSessionProvider instantBootSessionProvider;
        private readonly IConfigBackupFileDownload configBackupFileDownloader;
        /// <summary>
        /// Never null after construction, so the Trace calls throughout the class need no null
        /// guard.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Read only by GetVirtualMachineMovedHostName to ask which cluster node a virtual machine
        /// is running on.
        /// </summary>
        private readonly IHostEnvironmentProvider hostEnvironmentProvider;
        /// <summary>
        /// Not null-checked; it is forwarded unchanged and only to DiskMountRestoreController.
        /// </summary>
        private readonly BackupAgentTraceManager backupAgentTraceManager;
        /// <summary>
        /// Handed to the backup controllers of all three supported hypervisors.
        /// </summary>
        private readonly IReplicationDataTransmitterFactory replicationDataTransmitterFactory;

        /// <summary>
        /// Requires every dependency except backupAgentTraceManager and logProvider; a null for any
        /// other one throws ArgumentNullException naming that parameter.
        /// </summary>
        public OperationControllerManager(
            IProviderFactory providerFactory,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ISnapshotHandler snapshotHandler,
            IDatabaseProvider<IConfigurationUow> configurationProvider,
             IReplicationDataTransmitterFactory replicationDataTransmitterFactory,
            IDriveSharing driveSharing,
            IInstantBootSessionProvider instantBootSessionProvider,
            IConfigBackupFileDownload configBackupFileDownloader,
            IHostEnvironmentProvider hostEnvironmentProvider,
            BackupAgentTraceManager backupAgentTraceManager,
            ILogProvider logProvider = null)
        {


            // Checked before the stored dependencies, so when several arguments are null this one
            // is the one reported.
            if (controllerLoggerPathBuilder == null)
            {
                throw new ArgumentNullException(nameof(controllerLoggerPathBuilder));
            }

            this.providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
            this.snapshotHandler = snapshotHandler ?? throw new ArgumentNullException(nameof(snapshotHandler));
            this.configurationProvider = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));
            this.replicationDataTransmitterFactory = replicationDataTransmitterFactory ?? throw new ArgumentNullException(nameof(replicationDataTransmitterFactory));
            this.driveSharing = driveSharing ?? throw new ArgumentNullException(nameof(driveSharing));
            this.instantBootSessionProvider = instantBootSessionProvider ?? throw new ArgumentNullException(nameof(instantBootSessionProvider));
            this.configBackupFileDownloader = configBackupFileDownloader ?? throw new ArgumentNullException(nameof(configBackupFileDownloader));
            this.hostEnvironmentProvider = hostEnvironmentProvider ?? throw new ArgumentNullException(nameof(hostEnvironmentProvider));
            // Accepted as null without complaint and stored as given.
            this.backupAgentTraceManager = backupAgentTraceManager;
            // A null or omitted log provider is replaced by BlankLogProvider, so logging calls
            // always have a target.
            this.logProvider = logProvider ?? new BlankLogProvider();

        }

        /// <summary>
        /// Returns a fresh controller for the job on each call; nothing is cached. A null JobType
        /// throws NullReferenceException. Supported combinations return a controller; unsupported
        /// ones throw NotSupportedException, NotImplementedException or a plain Exception,
        /// depending on the branch.
        /// </summary>
        public IOperationController GetOperationControllerInstance(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            if (job.JobType == null)
            {
                // Thrown explicitly, with the message "JobType" produced by nameof.
                throw new NullReferenceException(nameof(job.JobType));
            }

            // Each case either returns or throws, so no case falls into the next one except the
            // deliberately stacked labels.
            switch (job.JobType.OperationType)
            {
                case JobOperationType.BackupSimulation:
                    // Simulation does not look at the host type, and it is the only controller
                    // that receives configurationProvider directly.
                    return new BackupSimulationController(job, providerFactory, configurationProvider, logProvider);

                case JobOperationType.Backup:
                    // Backup controllers are chosen by hypervisor; any host type other than
                    // Hyper-V, VMware or Proxmox reaches the throw after the if chain.
                    if (job.HostType == HostType.Hyperv)
                    {
                        // Only the two listed Windows Server values select the Rct controller;
                        // every other Hyper-V operating system value falls to the plain
                        // CdpHyperVBackupController.
                        if (job.HostOperatingSystem == HostOperatingSystemType.WindowsServer2016 || job.HostOperatingSystem == HostOperatingSystemType.WindowsServer2019)
                        {
                            // snapshotHandler is given to the two Hyper-V backup controllers and
                            // to no other controller.
                            return new CdpHyperVBackupControllerRct(job, providerFactory, driveSharing, snapshotHandler, replicationDataTransmitterFactory, logProvider);

                        }
                        else
                        {
                            return new CdpHyperVBackupController(job, providerFactory, driveSharing, snapshotHandler, replicationDataTransmitterFactory, logProvider);

                        }


                    }
                    else if (job.HostType == HostType.Vmware)
                    {
                        // Unlike the other backup controllers, this one also takes the static
                        // BackupAgentStartupHelper.Configuration instead of an injected value.
                        return new CdpVmwareBackupController(job, providerFactory, driveSharing, replicationDataTransmitterFactory, BackupAgentStartupHelper.Configuration, logProvider);

                    }
                    else if (job.HostType == HostType.Proxmox)
                    {
                        return new CdpProxmoxBackupController(job, providerFactory, driveSharing, replicationDataTransmitterFactory, logProvider);

                    }

                    // The message is an error code string and not readable text.
                    throw new NotSupportedException("ALTERR_STUB_HBA_CD_HYPERVISORNOTSUPPORTED");

                case JobOperationType.SecondaryBackup:
                // Secondary and offsite backups share one path because the two case labels are
                // stacked.
                case JobOperationType.OffsiteBackup:

                    // A backup-location provider is created per call from the job and then owned
                    // by the returned controller.
                    var backupLocationProvider = ActiveBackupLocationProvider.Create(providerFactory, job, driveSharing, logProvider);
                    return new LocalSecondaryBackupController(job, providerFactory, backupLocationProvider, logProvider);

                // Secondary restore supports the same three hypervisors; any other host type
                // throws NotImplementedException.
                case JobOperationType.SecondaryRestore:
                    if (job.HostType == HostType.Hyperv)
                    {
                        return new HyperVLocalSecondaryRestoreController(job, providerFactory, logProvider);

                    }
                    else if (job.HostType == HostType.Vmware)
                    {
                        return new VmwareLocalSecondaryRestoreController(job, providerFactory, logProvider);


                    }
                    else if (job.HostType == HostType.Proxmox)
                    {
                        return new ProxmoxLocalSecondaryRestoreController(job, providerFactory, logProvider);
                    }
                    // The message is just the host type's enum name, formatted through
                    // string.Format.
                    throw new NotImplementedException(string.Format("{0}", job.HostType));


                case JobOperationType.BackupLocationOptimization:
                    // Optimization does not depend on the host type.
                    return new CdpBackupLocationOptimizationController(job, providerFactory, logProvider);

                // For each supported hypervisor, a RestoreToCrossPlatform sub-operation goes to
                // GetCrossPlatformController, which chooses by destination host; all other
                // restores get the hypervisor's own restore controller.
                case JobOperationType.Restore:
                    if (job.HostType == HostType.Hyperv)
                    {
                        if (job.JobType.SubOperationType == JobSubOperationType.RestoreToCrossPlatform) return GetCrossPlatformController(job);
                        else return new CdpHyperVRestoreController(job, providerFactory, driveSharing, logProvider);

                    }
                    else if (job.HostType == HostType.Vmware)
                    {
                        if (job.JobType.SubOperationType == JobSubOperationType.RestoreToCrossPlatform) return GetCrossPlatformController(job);
                        else return new CdpVmwareRestoreController(job, providerFactory, driveSharing, logProvider);


                    }
                    else if (job.HostType == HostType.Proxmox)
                    {
                        if (job.JobType.SubOperationType == JobSubOperationType.RestoreToCrossPlatform) return GetCrossPlatformController(job);
                        else return new CdpProxmoxRestoreController(job, providerFactory, driveSharing, logProvider);

                    }
                    else
                    {
                        throw new NotSupportedException("ALTERR_STUB_HBA_CD_HYPERVISORNOTSUPPORTED");
                    }

                // Only Hyper-V and VMware support instant restore; a Proxmox job throws here even
                // though it is supported by the other restore paths.
                case JobOperationType.InstantRestore:

                    if (job.HostType == HostType.Hyperv)
                    {
                        return new CdpHyperVInstantBootController(job, providerFactory, instantBootSessionProvider, logProvider);

                    }
                    else if (job.HostType == HostType.Vmware)
                    {
                        return new CdpVmwareInstantBootController(job, providerFactory, instantBootSessionProvider, logProvider);


                    }
                    else
                    {
                        throw new NotSupportedException("ALTERR_STUB_HBA_CD_HYPERVISORNOTSUPPORTED");
                    }

                case JobOperationType.Verification:
                    // A direct cast, so parameters of another type throw InvalidCastException, and
                    // null parameters throw NullReferenceException on the next line.
                    VerificationParameters verificationParameters = (VerificationParameters)job.OperationParameters;
                    // Only ChangeBlockTrackingFormat produces a controller. BasicFormat throws
                    // inside the switch, and any other value skips the switch, which has no
                    // default, and throws just below.
                    switch (verificationParameters.BackupVersionFormat)
                    {
                        case BackupVersionFormat.BasicFormat:
                            throw new NotSupportedException("Unsupported version " + verificationParameters.BackupVersionFormat.ToString());

                        case BackupVersionFormat.ChangeBlockTrackingFormat:
                            return new CdpReadOnlySandboxController(job, providerFactory, driveSharing, logProvider);


                    }

                    // Reached only for format values that no case in the inner switch lists.
                    throw new NotSupportedException("Unsupported version " + verificationParameters.BackupVersionFormat.ToString());


                case JobOperationType.RetentionCleanup:
                    return new RetentionCleanupController(job, providerFactory, logProvider);

                case JobOperationType.DiskRestore:
                    // When MountDrive is true, one mount controller serves every hypervisor and
                    // the host type is never read.
                    if (((DiskRestoreParameters)job.OperationParameters).MountDrive)
                    {
                        return new DiskMountRestoreController(job, providerFactory, driveSharing, backupAgentTraceManager, logProvider);
                    }
                    else
                    {

                        // Here cross-platform is decided by the source hypervisor alone, not by
                        // RestoreToHost: a Hyper-V job with RestoreToCrossPlatform gets
                        // CrossPlatformToVmwareController, and a VMware job gets
                        // CrossPlatformToHypervController.
                        if (job.HostType == HostType.Hyperv)
                        {
                            if (job.JobType.SubOperationType == JobSubOperationType.RestoreToCrossPlatform) return new CrossPlatformToVmwareController(job, providerFactory, driveSharing, logProvider);

                            return new CdpHyperVDiskRestoreController(job, providerFactory, driveSharing, logProvider);

                        }
                        else if (job.HostType == HostType.Vmware)
                        {
                            if (job.JobType.SubOperationType == JobSubOperationType.RestoreToCrossPlatform) return new CrossPlatformToHypervController(job, providerFactory, driveSharing, logProvider);

                            return new CdpVmwareDiskRestoreController(job, providerFactory, driveSharing, logProvider);


                        }
                        else if (job.HostType == HostType.Proxmox)
                        {
                            // Cross-platform disk restore from a Proxmox source throws
                            // NotImplementedException.
                            if (job.JobType.SubOperationType == JobSubOperationType.RestoreToCrossPlatform) throw new NotImplementedException("Proxmox CrossPlatform");
                            return new CdpProxmoxDiskRestoreController(job, providerFactory, driveSharing, logProvider);


                        }
                        throw new NotSupportedException("ALTERR_STUB_HBA_CD_HYPERVISORNOTSUPPORTED");
                    }

                case JobOperationType.ConfigBackup:
                    return new ConfigBackupController(job, providerFactory, configBackupFileDownloader, logProvider);

                case JobOperationType.FreeSpaceWizardOperation:
                    return new FreeSpaceWizardOperationController(job, providerFactory, logProvider);

                default:
                    // Any operation type not listed above, for example one added to the enum
                    // later, ends here with a generic Exception carrying an error code.
                    throw new Exception("ALTERR_CTRLMANAGER_001");
            }
        }

        /// <summary>
        /// Chooses the cross-platform controller by the destination host type in
        /// RestoreParameters.RestoreToHost. For example, a VMware job restoring to a Proxmox host
        /// gets CrossPlatformToProxmoxController.
        /// </summary>
        private IOperationController GetCrossPlatformController(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            // The pattern match also rejects null parameters, so anything that is not
            // RestoreParameters throws InvalidOperationException with the message
            // "restoreParameters".
            if (!(job.OperationParameters is RestoreParameters restoreParameters)) throw new InvalidOperationException(nameof(restoreParameters));
            switch (restoreParameters.RestoreToHost.HostType)
            {
                case HostType.Proxmox:
                    return new CrossPlatformToProxmoxController(job, providerFactory, driveSharing, logProvider);

                case HostType.Hyperv:
                    return new CrossPlatformToHypervController(job, providerFactory, driveSharing, logProvider);

                case HostType.Vmware:
                    return new CrossPlatformToVmwareController(job, providerFactory, driveSharing, logProvider);

                default:
                    // Destination host types other than the three listed throw, with the literal
                    // text "hostType" as the message.
                    throw new NotSupportedException("hostType");
            }

        }
        /// <summary>
        /// Returns the name of the cluster node the virtual machine is actually running on when it
        /// differs from the job's host, and an empty string in every other case. Empty therefore
        /// means either that nothing moved or that the check did not apply.
        /// </summary>
        public string GetVirtualMachineMovedHostName(JobOperationType jobOperationType, string hostId, string virtualMachineSystemId)
        {
            // Only backup jobs are checked; every other operation type returns empty without
            // touching the database.
            if (jobOperationType != JobOperationType.Backup)
            {
                return string.Empty;
            }

            Host host;
            HostCluster cluster;
            // The session is closed before the host environment query below, so that call runs
            // with no open unit of work.
            using (var session = configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                host = uow.Hosts.GetHostDetailsOnly(hostId, false);
                // The host's cluster is looked up in the list returned for ClusterType.None. First
                // throws InvalidOperationException when no cluster in that list has the host's
                // ClusterId.
                cluster = uow.Clusters.GetDetailsOnly(ClusterType.None).First(w => w.ID == host.ClusterId);
            }

            // Both conditions must hold: a Hyper-V host that sits in a Hyper-V cluster. For
            // example, a Hyper-V host in a cluster of another type returns empty.
            if (host.HostType != HostType.Hyperv || cluster.ClusterType != ClusterType.HyperV)
            {
                return string.Empty;
            }

            // The query goes through the backup agent that manages the host, identified by
            // ManagedByBackupAgentId.
            var vmClusterNodeName = hostEnvironmentProvider.GetVirtualMachineClusterNode(host.ManagedByBackupAgentId, virtualMachineSystemId);
            // The comparison ignores case. With HostName "NODE1", a reply of "node1" returns
            // empty, "NODE2" returns "NODE2", and a null or blank reply returns empty.
            if (!string.IsNullOrWhiteSpace(vmClusterNodeName) && !vmClusterNodeName.Equals(host.HostName, StringComparison.OrdinalIgnoreCase))
            {
                return vmClusterNodeName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the preloaded config that matches the job's operation type. Unlike the controller
        /// factory, an unlisted type such as BackupSimulation does not throw; it gets back the
        /// job's current PreloadedConfig unchanged.
        /// </summary>
        public BasePreloadedConfig GetControllerConfiguration(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            if (job.JobType == null)
            {
                // Uses a literal message, the same text that nameof produces in
                // GetOperationControllerInstance.
                throw new NullReferenceException("job.JobType");
            }

            switch (job.JobType.OperationType)
            {
                case JobOperationType.Backup:
                    return this.GetBackupConfigurationData(job);

                case JobOperationType.Restore:

                // Restore and disk restore share one builder, so a disk-restore job's parameters
                // must also cast to RestoreParameters.
                case JobOperationType.DiskRestore:
                    return this.GetRestoreConfigurationData(job);

                case JobOperationType.InstantRestore:
                    return GetInstantBootConfigurationData(job);

                case JobOperationType.RetentionCleanup:
                    return GetRetentionCleanupConfigurationData();

                case JobOperationType.SecondaryBackup:
                case JobOperationType.OffsiteBackup:
                    return GetOffsiteBackupConfigurationData(job);

                case JobOperationType.SecondaryRestore:
                    return GetSecondaryRestoreConfigurationData(job);

                case JobOperationType.Verification:
                    return GetVerificationConfigurationData(job);

                case JobOperationType.BackupLocationOptimization:
                    return GeBackupLocationOptimizationConfigurationData(job);

                case JobOperationType.ConfigBackup:
                    return GetConfigBackupConfigurationData();

                case JobOperationType.FreeSpaceWizardOperation:
                    return GetFreeSpaceWizardConfigurationData(job);

                default:
                    // The trace names this method, via reflection, before the existing config is
                    // handed back as it is.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Using Default resending the current PreloadedConfig ");
                    return job.PreloadedConfig;
            }
        }

        /// <summary>
        /// Gathers everything a backup controller needs inside a single unit of work: the VM, its
        /// pools, the host, store details, guest credentials, diagnostic settings, the verified
        /// license, encryption keys, reset flags and CDP history. It can write a
        /// ResetCorruptionDetail into the job's own BackupParameters.
        /// </summary>
        private BasePreloadedConfig GetBackupConfigurationData(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            LicenseDetails unSignedLicenseDetails;
            CannotUseLicenseKeyReason x;
            var backupPreloadedConfig = new BackupPreloadedConfig();
            var methodName = MethodBase.GetCurrentMethod().Name;
            logProvider.Trace(methodName, "Getting configuration data in PreloadedConfig");
            using (var session = this.configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                // Loaded first because later steps read its LicenseId, EncryptionKeyOverride,
                // BackupSettings and ID. The encryption-key step reads it outside any try block.
                backupPreloadedConfig.VirtualMachine = uow.VirtualMachines.GetVirtualMachine(job.VirtualMachineDbId, false, false);
                backupPreloadedConfig.PrimaryRepositoryPool = uow.BackupLocationPools.GetPrimaryByVirtualMachineDbId(job.VirtualMachineDbId);
                // ToList materializes the offsite pools while the session is still open.
                backupPreloadedConfig.SecondaryRepositoryPools = uow.BackupLocationPools.GetOffsiteByVirtualMachineDbId(job.VirtualMachineDbId).ToList();
                backupPreloadedConfig.ReplicationRepositoryPool = uow.BackupLocationPools.GetByVirtualMachineDbIdReplication(job.VirtualMachineDbId);
                backupPreloadedConfig.HostMachine = uow.Hosts.GetHostDetailsOnly(job.HostId, false);
                backupPreloadedConfig.SblStoreServiceDetails = uow.StoreConfig.Get();
                backupPreloadedConfig.GuestCredentials = uow.VmwareGuestCredential.Get(job.VirtualMachineSystemId);
                // The three diagnostic globals share one try block, so a failure on any of them
                // resets all three to false, false and an empty string and the build carries on.
                try
                {
                    backupPreloadedConfig.SubmitDiagnosticData = uow.Globals.GetState("CBT_GatherDiagnostics");
                    backupPreloadedConfig.SendAutoErrorReport = uow.Globals.GetState("CBT_SendAutoErrorReport");
                    // A missing global gives a null ContactDetails, while a thrown exception gives
                    // an empty string.
                    backupPreloadedConfig.ContactDetails = uow.Globals.Get("CBT_DiagnosticsEmail")?.Value ?? null;
                }
                catch (Exception ex)
                {
                    backupPreloadedConfig.SubmitDiagnosticData = false;
                    backupPreloadedConfig.SendAutoErrorReport = false;
                    backupPreloadedConfig.ContactDetails = "";
                    logProvider.Trace(methodName, "Failed to get SubmitDiagnosticData global.  We will default the setting to false.", ex);
                }

                // Any exception during license handling leaves LicenseDetails null and does not
                // stop the build.
                try
                {
                    backupPreloadedConfig.LicenseDetails = uow.Licenses.Get(backupPreloadedConfig.VirtualMachine.LicenseId, false);
                    // A null record or Edition None skips verification, so a None-edition record
                    // stays in the config exactly as stored.
                    if (backupPreloadedConfig.LicenseDetails != null && backupPreloadedConfig.LicenseDetails.Edition != LicenseKeyEdition.None)
                    {
                        // Verification outputs the unsigned license details, and these replace the
                        // stored record after the edition check, even when they are null.
                        this.providerFactory.LicensingProvider.VerifyLicenseKey(backupPreloadedConfig.LicenseDetails.SignedLicenseKey, backupPreloadedConfig.LicenseDetails.Deactivated, backupPreloadedConfig.LicenseDetails.DeactivationDate, out unSignedLicenseDetails, out x);

                        if (unSignedLicenseDetails != null)
                        {
                            // Only the two independent editions carry a per-host guest limit that
                            // is enforced here.
                            if (unSignedLicenseDetails.Edition == LicenseKeyEdition.IndependentHyperV ||
                                unSignedLicenseDetails.Edition == LicenseKeyEdition.IndependentVMware)
                            {

                                // Counts the VMs on the same host that have a primary backup
                                // location assigned; VMs without one do not use a licence slot.
                                List<VirtualMachine> vms =
                                    uow.VirtualMachines.GetBasicDetailsOnlyByHostId(job.HostId)
                                        .Where(w => !string.IsNullOrWhiteSpace(w.PrimaryBackupLocationId))
                                        .ToList();

                                if (vms.Count > unSignedLicenseDetails.AllowedGuests)
                                {
                                    // Over the limit, VMs are ranked by name and only the first
                                    // AllowedGuests stay licensed. With a limit of 2 and VMs
                                    // Alpha, Beta and Gamma, a Gamma job is marked
                                    // VirtualMachineLimitReached while Alpha and Beta are not.
                                    // When the count equals the limit, no VM is marked.
                                    if (!vms.OrderBy(o => o.VirtualMachineName).Take(unSignedLicenseDetails.AllowedGuests).Any(a => a.ID.Equals(backupPreloadedConfig.VirtualMachine.ID)))
                                    {
                                        unSignedLicenseDetails.CannotUseLicenseKeyReason = CannotUseLicenseKeyReason.VirtualMachineLimitReached;
                                    }
                                }
                            }
                        }
                        backupPreloadedConfig.LicenseDetails = unSignedLicenseDetails;

                    }
                }
                catch (Exception ex)
                {
                    backupPreloadedConfig.LicenseDetails = null;
                    logProvider.Trace(methodName, $"Failed to get license details. For now we will NULL the key only.", ex);
                }

                // Set whatever the outcome of the license step above.
                backupPreloadedConfig.DownloadId = providerFactory.LicensingProvider.DownloadId;
                // The key precedence is the VM override, then the host override, then the master
                // key. Null and empty both fall through: a VM override of "" with a host override
                // set uses the host's key.
                backupPreloadedConfig.EncryptionKey = backupPreloadedConfig.VirtualMachine.EncryptionKeyOverride;

                if (string.IsNullOrEmpty(backupPreloadedConfig.EncryptionKey))
                {
                    backupPreloadedConfig.EncryptionKey = backupPreloadedConfig.HostMachine.EncryptionKeyOverride;
                }

                if (string.IsNullOrEmpty(backupPreloadedConfig.EncryptionKey))
                {
                    backupPreloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                }

                // The offsite key is filled only when replication is enabled, and it uses the same
                // VM, host, master precedence; otherwise it stays unset.
                if (backupPreloadedConfig.VirtualMachine.BackupSettings.PerformReplication)
                {
                    if (!string.IsNullOrEmpty(backupPreloadedConfig.VirtualMachine.EncryptionKeyOverride))
                    {
                        backupPreloadedConfig.OffsiteEncryptionKey = backupPreloadedConfig.VirtualMachine.EncryptionKeyOverride;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved VM Encryption Key Override");
                    }
                    else if (!string.IsNullOrEmpty(backupPreloadedConfig.HostMachine.EncryptionKeyOverride))
                    {
                        backupPreloadedConfig.OffsiteEncryptionKey = backupPreloadedConfig.HostMachine.EncryptionKeyOverride;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved Host Encryption Key Override");
                    }
                    else
                    {
                        backupPreloadedConfig.OffsiteEncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                    }
                }

                // Reset flags are looked up by cluster and VM system id, not by the VM's database
                // id.
                var resetFlags = uow.ResetFlags.Get(
                    new ClusterVmIdentifier() { ClusterId = backupPreloadedConfig.HostMachine.ClusterId, VirtualMachineSystemId = job.VirtualMachineSystemId });
                // Starts empty, so the config carries an empty list and not null when no flag
                // matches.
                backupPreloadedConfig.ResetFlags = new List<Vmb.SharedContracts.Data.Config.ResetFlag>();
                foreach (var resetFlag in resetFlags)
                {
                    // Keeps only flags whose location belongs to the primary pool, compared
                    // ordinally. A null pool makes the ?? false skip every flag.
                    if (backupPreloadedConfig.PrimaryRepositoryPool?.BackupLocations.Any(a => string.Equals(resetFlag.BackupLocationId, a.ID)) ?? false)
                    {
                        backupPreloadedConfig.ResetFlags.Add(resetFlag);
                        // With permission granted, the detail is written into the job's own
                        // parameters. Each matching flag overwrites the previous detail, so the
                        // last granted flag in the sequence wins.
                        if (resetFlag.ResetPermissionGranted && job.OperationParameters != null)
                        {
                            if ((job.OperationParameters as BackupParameters) is BackupParameters backupParameters)
                            {
                                // Every granted reset is set to trigger after the backup
                                // completes.
                                backupParameters.ResetCorruptionDetail = new ResetCorruptionDetail() { Reason = resetFlag.ResetRequiredReason, TriggerType = ResetBackupTriggerType.AfterCompletion };
                                switch (resetFlag.ResetRequiredReason)
                                {
                                    case ResetBackupReason.Update:
                                        // Guid.Parse is not guarded, so a malformed or null
                                        // RealmId throws out of this method and the whole config
                                        // build fails.
                                        backupParameters.ResetCorruptionDetail.RealmId = Guid.Parse(resetFlag.RealmId);
                                        // An Update reset covers all entity types in the realm.
                                        // Reinstall sets only the installation, and EntityDelete
                                        // names this VM in its cluster.
                                        backupParameters.ResetCorruptionDetail.EntityType = EntityIdentifier.EntityTypes.All;
                                        backupParameters.ResetCorruptionDetail.InstallationId = backupPreloadedConfig.SblStoreServiceDetails.InstallationId;
                                        break;

                                    case ResetBackupReason.Reinstall:
                                        backupParameters.ResetCorruptionDetail.InstallationId = backupPreloadedConfig.SblStoreServiceDetails.InstallationId;
                                        break;

                                    case ResetBackupReason.EntityDelete:
                                        backupParameters.ResetCorruptionDetail.RealmId = Guid.Parse(resetFlag.RealmId);
                                        backupParameters.ResetCorruptionDetail.Entity = new VirtualMachineIdentifier(job.VirtualMachineSystemId, backupPreloadedConfig.HostMachine.ClusterId);
                                        backupParameters.ResetCorruptionDetail.InstallationId = backupPreloadedConfig.SblStoreServiceDetails.InstallationId;
                                        break;

                                    default:
                                        // Other reasons are only logged through the static Tracer,
                                        // and the detail keeps just its Reason and TriggerType.
                                        Tracer.Warn($"{resetFlag.ResetRequiredReason} is not Supported", this, nameof(this.GetBackupConfigurationData));
                                        break;
                                }
                            }
                        }
                    }
                }

                // Short-circuits, so with no primary pool the history query never runs and the
                // value is false.
                backupPreloadedConfig.CdpEnabledOnBackupLocationInPast = backupPreloadedConfig.PrimaryRepositoryPool != null
                                                                         && uow.BackupLocationPools.CdpEnabledOnBackupLoactionInPast(backupPreloadedConfig.PrimaryRepositoryPool.ID);
            }

            return backupPreloadedConfig;
        }

        /// <summary>
        /// Returns a config holding only the store service details.
        /// </summary>
        private BasePreloadedConfig GetRetentionCleanupConfigurationData()
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");

            using (var session = this.configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                var serviceDetails = uow.StoreConfig.Get();
                var encryptionKey = uow.MasterEncryptionKeys.Get().Key;
                // The config is built and returned from inside the using blocks; the session is
                // disposed as the method returns.
                return new RetentionCleanupPreloadedConfig() { StoreServiceDetails = serviceDetails }; ;
            }
        }

        /// <summary>
        /// Needs no database access and returns a new, empty config.
        /// </summary>
        private BasePreloadedConfig GetConfigBackupConfigurationData()
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");
            var config = new ConfigBackupPreloadedConfig();
            return config;
        }

        /// <summary>
        /// Shared by restore and disk restore. It fills the store details, the master key when
        /// requested, and the verified licenses of both the source VM and the destination host.
        /// </summary>
        private BasePreloadedConfig GetRestoreConfigurationData(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");
            var config = new RestorePreloadedConfig();
            // A direct cast: a job whose parameters are not RestoreParameters throws
            // InvalidCastException before any database work.
            var restoreParameters = (RestoreParameters)job.OperationParameters;

            using (var session = this.configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                config.StoreServiceDetails = uow.StoreConfig.Get();
                // Only an explicit true loads the master key; otherwise EncryptionKey stays unset.
                if (restoreParameters.LoadDecryptionKeyFromConfig == true)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config cache db");
                    config.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                }

                LicenseDetails unSignedLicenseDetails;
                CannotUseLicenseKeyReason x;
                // The catch only logs, so the source license keeps whatever was assigned before
                // the exception: null if the first lookup threw, or the stored record if
                // verification threw.
                try
                {
                    var encryptedLicenseKey =
                        uow.VirtualMachines.GetVirtualMachine(job.VirtualMachineDbId, false, false).LicenseId;
                    config.LicenseDetailsOfSourceHost = uow.Licenses.Get(encryptedLicenseKey, false);
                    if (config.LicenseDetailsOfSourceHost != null && config.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.None)
                    {
                        this.providerFactory.LicensingProvider.VerifyLicenseKey(config.LicenseDetailsOfSourceHost.SignedLicenseKey, config.LicenseDetailsOfSourceHost.Deactivated, config.LicenseDetailsOfSourceHost.DeactivationDate, out unSignedLicenseDetails, out x);
                        config.LicenseDetailsOfSourceHost = unSignedLicenseDetails;
                    }

                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to get source host license details.  For now we will NULL the key only.", ex);

                }

                try
                {
                    // The destination license is read only when a destination host ID is given. A
                    // null RestoreToHost throws here, and the catch below logs it.
                    if (!string.IsNullOrEmpty(restoreParameters.RestoreToHost.ID))
                    {
                        var toHost = uow.Hosts.GetBase(restoreParameters.RestoreToHost.ID, false);
                        // The destination's license comes from the host's LicenseKeyId, whereas
                        // the source license comes from the VM's LicenseId.
                        config.LicenseDetailsOfDestHost = uow.Licenses.Get(toHost.LicenseKeyId, false);
                        if (config.LicenseDetailsOfDestHost != null && config.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.None)
                        {
                            this.providerFactory.LicensingProvider.VerifyLicenseKey(config.LicenseDetailsOfDestHost.SignedLicenseKey, config.LicenseDetailsOfDestHost.Deactivated, config.LicenseDetailsOfDestHost.DeactivationDate, out unSignedLicenseDetails, out x);
                            config.LicenseDetailsOfDestHost = unSignedLicenseDetails;
                        }
                    }

                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to get destination host license details.  For now we will NULL the key only.", ex);
                }
            }

            return config;
        }

        /// <summary>
        /// Does not build a new config. It casts the job's existing PreloadedConfig, fills its
        /// store details in place and returns the same object. A config of another type throws
        /// InvalidCastException.
        /// </summary>
        private BasePreloadedConfig GeBackupLocationOptimizationConfigurationData(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Backup Location Optimization Configuration Data");
            var config = (BackupLocationOptimizationPreloadedConfig)job.PreloadedConfig;
            using (var session = configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                config.StoreServiceDetails = uow.StoreConfig.Get();
            }

            return config;
        }

        /// <summary>
        /// Returns a config holding only the store service details.
        /// </summary>
        private BasePreloadedConfig GetFreeSpaceWizardConfigurationData(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");
            using (var session = this.configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                var preloadedConfig = new FreeSpaceWizardPreloadedConfig()
                {
                    StoreServiceDetails = uow.StoreConfig.Get(),
                };

                return preloadedConfig;
            }
        }

        /// <summary>
        /// Builds the config for secondary and offsite copies. It follows the backup builder, but
        /// always resolves an encryption key and keeps only reset flags that belong to the
        /// secondary pools. It has no guest credentials, diagnostics or guest-limit check.
        /// </summary>
        private BasePreloadedConfig GetOffsiteBackupConfigurationData(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            LicenseDetails unSignedLicenseDetails;
            CannotUseLicenseKeyReason x;
            var offsitePreloadedConfig = new OffsiteCopyPreloadedConfig();
            using (var session = this.configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                offsitePreloadedConfig.HostMachine = uow.Hosts.GetHostDetailsOnly(job.HostId, false);
                offsitePreloadedConfig.VirtualMachine = uow.VirtualMachines.GetVirtualMachine(job.VirtualMachineDbId, false, false);
                // The pools are queried with the loaded VM record's ID rather than
                // job.VirtualMachineDbId.
                offsitePreloadedConfig.PrimaryRepositoryPool = uow.BackupLocationPools.GetPrimaryByVirtualMachineDbId(offsitePreloadedConfig.VirtualMachine.ID);
                offsitePreloadedConfig.SecondaryRepositoryPools = uow.BackupLocationPools.GetOffsiteByVirtualMachineDbId(offsitePreloadedConfig.VirtualMachine.ID).ToList();
                // Here a failure nulls the license, the same as the backup builder does.
                try
                {
                    offsitePreloadedConfig.LicenseDetails = uow.Licenses.Get(offsitePreloadedConfig.VirtualMachine.LicenseId, false);
                    if (offsitePreloadedConfig.LicenseDetails != null && offsitePreloadedConfig.LicenseDetails.Edition != LicenseKeyEdition.None)
                    {
                        this.providerFactory.LicensingProvider.VerifyLicenseKey(offsitePreloadedConfig.LicenseDetails.SignedLicenseKey, offsitePreloadedConfig.LicenseDetails.Deactivated, offsitePreloadedConfig.LicenseDetails.DeactivationDate, out unSignedLicenseDetails, out x);
                        offsitePreloadedConfig.LicenseDetails = unSignedLicenseDetails;
                    }
                }
                catch (Exception ex)
                {
                    offsitePreloadedConfig.LicenseDetails = null;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to get license details.  For now we will NULL the key only.", ex);

                }

                // The same VM, host, master precedence as for backups, but it is applied
                // unconditionally and stored as the main EncryptionKey.
                if (!string.IsNullOrEmpty(offsitePreloadedConfig.VirtualMachine.EncryptionKeyOverride))
                {
                    offsitePreloadedConfig.EncryptionKey = offsitePreloadedConfig.VirtualMachine.EncryptionKeyOverride;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved VM Encryption Key Override");
                }
                else if (!string.IsNullOrEmpty(offsitePreloadedConfig.HostMachine.EncryptionKeyOverride))
                {
                    offsitePreloadedConfig.EncryptionKey = offsitePreloadedConfig.HostMachine.EncryptionKeyOverride;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved Host Encryption Key Override");
                }
                else
                {
                    offsitePreloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                }

                offsitePreloadedConfig.StoreServiceDetails = uow.StoreConfig.Get();

                var resetFlags = uow.ResetFlags.Get(
                    new ClusterVmIdentifier() { ClusterId = offsitePreloadedConfig.HostMachine.ClusterId, VirtualMachineSystemId = job.VirtualMachineSystemId });
                offsitePreloadedConfig.ResetFlags = new List<Vmb.SharedContracts.Data.Config.ResetFlag>();
                // Collects the location IDs of every secondary pool into a set, so each flag costs
                // one lookup. For example, pools holding locations A,B and C give the set {A,B,C}.
                var allowedLocationIds = offsitePreloadedConfig.SecondaryRepositoryPools?.SelectMany(s => s.BackupLocations).Select(s => s.ID).ToHashSet();
                foreach (var resetFlag in resetFlags)
                {
                    // A flag for a primary-only location is not in the set and is dropped here.
                    if (allowedLocationIds.Contains(resetFlag.BackupLocationId))
                    {
                        offsitePreloadedConfig.ResetFlags.Add(resetFlag);
                        // Only OffsiteCopyParameters receive the detail; as with backups, the last
                        // granted flag overwrites earlier ones.
                        if (resetFlag.ResetPermissionGranted && job.OperationParameters != null)
                        {
                            if ((job.OperationParameters as OffsiteCopyParameters) is OffsiteCopyParameters offsiteParams)
                            {
                                offsiteParams.ResetCorruptionDetail = new ResetCorruptionDetail() { Reason = resetFlag.ResetRequiredReason, TriggerType = ResetBackupTriggerType.AfterCompletion };
                                switch (resetFlag.ResetRequiredReason)
                                {
                                    case ResetBackupReason.Update:
                                        offsiteParams.ResetCorruptionDetail.InstallationId = offsitePreloadedConfig.StoreServiceDetails.InstallationId;
                                        // Guid.Parse is unguarded here as well, so a bad RealmId
                                        // ends the build with an exception.
                                        offsiteParams.ResetCorruptionDetail.RealmId = Guid.Parse(resetFlag.RealmId);
                                        offsiteParams.ResetCorruptionDetail.EntityType = EntityIdentifier.EntityTypes.All;
                                        break;

                                    case ResetBackupReason.Reinstall:
                                        offsiteParams.ResetCorruptionDetail.InstallationId = offsitePreloadedConfig.StoreServiceDetails.InstallationId;
                                        break;

                                    case ResetBackupReason.EntityDelete:
                                        offsiteParams.ResetCorruptionDetail.InstallationId = offsitePreloadedConfig.StoreServiceDetails.InstallationId;
                                        offsiteParams.ResetCorruptionDetail.RealmId = Guid.Parse(resetFlag.RealmId);
                                        offsiteParams.ResetCorruptionDetail.Entity = new VirtualMachineIdentifier(job.VirtualMachineSystemId, offsitePreloadedConfig.HostMachine.ClusterId);
                                        break;

                                    default:
                                        Tracer.Warn($"{resetFlag.ResetRequiredReason} is not Supported", this, nameof(this.GetOffsiteBackupConfigurationData));
                                        break;
                                }
                            }
                        }
                    }
                }

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved ResetFlags");
            }

            return offsitePreloadedConfig;
        }

        /// <summary>
        /// Builds the secondary-restore config: an optional master key, the verified source and
        /// destination licenses, and the store details. Here the store lookup sits in its own try
        /// block.
        /// </summary>
        private BasePreloadedConfig GetSecondaryRestoreConfigurationData(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            LicenseDetails unSignedLicenseDetails;
            CannotUseLicenseKeyReason x;
            var secondaryPreloadedConfig = new OffsiteRestorePreloadedConfig();
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Getting Configuration Data for Secondary Restore");
            using (var session = this.configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                // This cast is direct and outside any try, so parameters of the wrong type throw
                // InvalidCastException and fail the build.
                if (((OffsiteRestoreParameters)job.OperationParameters).LoadDecryptionKeyFromConfig == true)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
                    secondaryPreloadedConfig.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                }

                // As in the restore builder, a failure is logged without clearing the license.
                try
                {
                    string encryptedLicenseKey =
                        uow.VirtualMachines.GetVirtualMachine(job.VirtualMachineDbId, false, false).LicenseId;


                    secondaryPreloadedConfig.LicenseDetailsOfSourceHost = uow.Licenses.Get(encryptedLicenseKey, false);

                    if (secondaryPreloadedConfig.LicenseDetailsOfSourceHost != null && secondaryPreloadedConfig.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.None)
                    {
                        this.providerFactory.LicensingProvider.VerifyLicenseKey(secondaryPreloadedConfig.LicenseDetailsOfSourceHost.SignedLicenseKey, secondaryPreloadedConfig.LicenseDetailsOfSourceHost.Deactivated, secondaryPreloadedConfig.LicenseDetailsOfSourceHost.DeactivationDate, out unSignedLicenseDetails, out x);
                        secondaryPreloadedConfig.LicenseDetailsOfSourceHost = unSignedLicenseDetails;
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to get source host license details.  For now we will NULL the key only.", ex);

                }

                try
                {
                    // The as-cast plus ?. skip the destination lookup for null parameters. A null
                    // RestoreToHost still throws, and the catch below logs it.
                    var offSiteParameters = job.OperationParameters as OffsiteRestoreParameters;
                    if (!string.IsNullOrEmpty(offSiteParameters?.RestoreToHost.ID))
                    {
                        var toHost = uow.Hosts.GetBase(offSiteParameters.RestoreToHost.ID, false);
                        secondaryPreloadedConfig.LicenseDetailsOfDestHost = uow.Licenses.Get(toHost.LicenseKeyId, false);

                        if (secondaryPreloadedConfig.LicenseDetailsOfDestHost != null && secondaryPreloadedConfig.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.None)
                        {
                            this.providerFactory.LicensingProvider.VerifyLicenseKey(secondaryPreloadedConfig.LicenseDetailsOfDestHost.SignedLicenseKey, secondaryPreloadedConfig.LicenseDetailsOfDestHost.Deactivated, secondaryPreloadedConfig.LicenseDetailsOfDestHost.DeactivationDate, out unSignedLicenseDetails, out x);
                            secondaryPreloadedConfig.LicenseDetailsOfDestHost = unSignedLicenseDetails;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to get dest host license details.  For now we will NULL the key only.", ex);
                }

                // Unlike the other builders, a failed store lookup is only logged and
                // StoreServiceDetails stays null.
                try
                {
                    secondaryPreloadedConfig.StoreServiceDetails = uow.StoreConfig.Get();
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to get StoreConfig.  For now we will NULL the key only.", ex);
                }
            }

            return secondaryPreloadedConfig;
        }

        /// <summary>
        /// Matches the restore builder, but reads InstantBootParameters and fetches the store
        /// details between the two license blocks, outside any try.
        /// </summary>
        private BasePreloadedConfig GetInstantBootConfigurationData(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");
            LicenseDetails unSignedLicenseDetails;
            CannotUseLicenseKeyReason x;

            var config = new InstantBootPreloadedConfig();
            // A direct cast: parameters of another type throw InvalidCastException before the
            // session opens.
            var restoreParameters = (InstantBootParameters)job.OperationParameters;

            using (var session = this.configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                if (restoreParameters.LoadDecryptionKeyFromConfig == true)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config cache db");
                    config.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                }

                try
                {
                    var encryptedLicenseKey =
                        uow.VirtualMachines.GetVirtualMachine(job.VirtualMachineDbId, false, false).LicenseId;


                    config.LicenseDetailsOfSourceHost = uow.Licenses.Get(encryptedLicenseKey, false);
                    if (config.LicenseDetailsOfSourceHost != null && config.LicenseDetailsOfSourceHost.Edition != LicenseKeyEdition.None)
                    {
                        this.providerFactory.LicensingProvider.VerifyLicenseKey(config.LicenseDetailsOfSourceHost.SignedLicenseKey, config.LicenseDetailsOfSourceHost.Deactivated, config.LicenseDetailsOfSourceHost.DeactivationDate, out unSignedLicenseDetails, out x);
                        config.LicenseDetailsOfSourceHost = unSignedLicenseDetails;
                    }

                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to get source host license details.  For now we will NULL the key only.", ex);

                }

                // Not guarded, so a store lookup failure propagates even though the source license
                // step above was allowed to fail.
                config.StoreServiceDetails = uow.StoreConfig.Get();

                try
                {
                    // A null RestoreToHost throws here, and the catch below logs it.
                    if (!string.IsNullOrEmpty(restoreParameters.RestoreToHost.ID))
                    {
                        var toHost = uow.Hosts.GetBase(restoreParameters.RestoreToHost.ID, false);
                        config.LicenseDetailsOfDestHost = uow.Licenses.Get(toHost.LicenseKeyId, false);
                        if (config.LicenseDetailsOfDestHost != null && config.LicenseDetailsOfDestHost.Edition != LicenseKeyEdition.None)
                        {
                            this.providerFactory.LicensingProvider.VerifyLicenseKey(config.LicenseDetailsOfDestHost.SignedLicenseKey, config.LicenseDetailsOfDestHost.Deactivated, config.LicenseDetailsOfDestHost.DeactivationDate, out unSignedLicenseDetails, out x);
                            config.LicenseDetailsOfDestHost = unSignedLicenseDetails;
                        }
                    }

                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to get destination host license details.  For now we will NULL the key only.", ex);
                }
            }

            return config;
        }

        /// <summary>
        /// Builds the verification config: the store details, the master key when requested, the
        /// host and the verified VM license.
        /// </summary>
        private BasePreloadedConfig GetVerificationConfigurationData(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            LicenseDetails unSignedLicenseDetails;
            CannotUseLicenseKeyReason x;
            var config = new VerificationPreloadedConfig();
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Getting Configuration Data");
            using (var session = this.configurationProvider.DbContext)
            using (var uow = session.Object.CreateUnitOfWork(true))
            {
                config.StoreServiceDetails = uow.StoreConfig.Get();

                // A direct cast again, and it also runs before any try block.
                if (((VerificationParameters)job.OperationParameters).LoadDecryptionKeyFromConfig == true)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieving decryption key from config db");
                    config.EncryptionKey = uow.MasterEncryptionKeys.Get().Key;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Retrieved master encryption key");
                }

                try
                {
                    // The VM lookup comes first inside the try, so if it throws, HostMachine is
                    // never loaded either and both stay null.
                    var encryptedLicenseKey =
                        uow.VirtualMachines.GetVirtualMachine(job.VirtualMachineDbId, false, false).LicenseId;
                    // The host is read inside the license try block, so a failure here also skips
                    // the license and is logged as a license failure.
                    config.HostMachine = uow.Hosts.GetHostDetailsOnly(job.HostId, false);
                    config.LicenseDetails = uow.Licenses.Get(encryptedLicenseKey, false);
                    if (config.LicenseDetails != null && config.LicenseDetails.Edition != LicenseKeyEdition.None)
                    {
                        this.providerFactory.LicensingProvider.VerifyLicenseKey(config.LicenseDetails.SignedLicenseKey, config.LicenseDetails.Deactivated, config.LicenseDetails.DeactivationDate, out unSignedLicenseDetails, out x);
                        config.LicenseDetails = unSignedLicenseDetails;
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to get source host license details.  For now we will NULL the key only.", ex);

                }
            }

            return config;
        }
    }
}
