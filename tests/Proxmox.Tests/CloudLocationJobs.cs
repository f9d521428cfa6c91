using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers.CdpLocalControllers;
using Lannoto.Providers.Controllers.OffsiteControllers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Xunit;
using static Proxmox.Tests.ProxmoxControllerTests;

namespace Proxmox.Tests
{
    /// <summary>
    /// The jobs of a cloud (S3 or Azure blob) secondary location: a Proxmox VM's version in a folder
    /// location (ProxmoxControllerTests' backup) copied offsite by 254's LocalSecondaryBackupController,
    /// listed from there by 218's RestoreLocator, and 254's RetentionCleanupController run over it. The
    /// backup and the copy run behind their licence check: DoWork's steps in order, all but AllowOperation.
    /// </summary>
    internal static class CloudLocationJobs
    {
        public const string EncryptionPassword = "cloud-location-tests";

        public sealed class Copy
        {
            public Job BackupJob;
            public DateTime Version;
            public BackupLocation Location;
        }

        /// <summary>Backs VM 100 up into the folder location, then copies that version to the cloud location.</summary>
        public static Copy BackUpAndCopy(AgentContainer agent, StandInHost host, ProxmoxControllerTests folder, BackupLocation location)
        {
            var backupJob = folder.BackupJob(host);
            var backup = RunBehindTheLicenceCheck(Assert.IsType<CdpProxmoxBackupController>(agent.Controller(backupJob)));
            Assert.Equal(BaseResult.Success, backup.JobResult);

            var backupConfig = (BackupPreloadedConfig)backupJob.PreloadedConfig;
            var job = new Job
            {
                ID = Guid.NewGuid().ToString(),
                HostId = backupJob.HostId, HostName = backupJob.HostName, HostType = HostType.Proxmox,
                HostOperatingSystem = HostOperatingSystemType.Linux,
                VirtualMachineDbId = backupJob.VirtualMachineDbId, VirtualMachineSystemId = backupJob.VirtualMachineSystemId,
                VmName = backupJob.VmName, ClusterId = backupJob.ClusterId,
                JobType = new JobType { OperationType = JobOperationType.OffsiteBackup },
                TriggerType = TriggerType.Manual,
                OperationTime = DateTime.Now,
                OperationParameters = new OffsiteCopyParameters { OffsiteBackupLocationPoolId = location.BackupLocationPoolId },
                PreloadedConfig = new OffsiteCopyPreloadedConfig
                {
                    HostMachine = backupConfig.HostMachine,
                    VirtualMachine = backupConfig.VirtualMachine,
                    PrimaryRepositoryPool = backupConfig.PrimaryRepositoryPool,
                    SecondaryRepositoryPools = new List<BackupLocationPool> { new BackupLocationPool { ID = location.BackupLocationPoolId, BackupLocations = new List<BackupLocation> { location } } },
                    StoreServiceDetails = backupConfig.SblStoreServiceDetails,
                    EncryptionKey = EncryptionPassword,
                    LicenseDetails = backupConfig.LicenseDetails
                }
            };
            var controller = Assert.IsType<LocalSecondaryBackupController>(agent.Controller(job));
            var result = CopyBehindTheLicenceCheck(controller);
            Assert.True(result.JobResult == BaseResult.Success, Errors(controller));
            return new Copy { BackupJob = backupJob, Version = backup.TimeStartedUtc.Value, Location = location };
        }

        /// <summary>DoWork's steps, all but its licence check (AllowOperation).</summary>
        private static BaseOperationResult CopyBehindTheLicenceCheck(LocalSecondaryBackupController controller)
        {
            BaseOperationResult result = null;
            try
            {
                Call(controller, "StartActiveTime");
                var factory = (IProviderFactory)Member(controller, "ProviderFactory");
                var temporary = factory.GetIDisposableTempFolderProvider((ILogProvider)Member(controller, "Logger"), Lannoto.Resources.Strings.FileAndFolderNames.DataTransferTemp, "");
                Member(controller, "temporaryFolderProvider", temporary);
                Member(controller, "sourceWorkingDirectory", Directory.CreateDirectory(Path.Combine(temporary.FolderPath, "Source")).FullName);
                Member(controller, "targetWorkingDirectory", Directory.CreateDirectory(Path.Combine(temporary.FolderPath, "Target")).FullName);
                Call(controller, "InitialiseParameters");
                Call(controller, "InitialiseLocations");
                // AllowOperation(out mainErrorMessage) is DoWork's licence check: not called.
                Call(controller, "PreOffsiteBackupOperations");
                Call(controller, "MainOffsiteBackupOperations");
                Call(controller, "PostOffsiteBackupOperations");
                result = (BaseOperationResult)Call(controller, "BuildOperationResult", BaseResult.Success, false);
            }
            finally
            {
                Call(controller, "SaveBackupData", result ?? (BaseOperationResult)Call(controller, "BuildOperationResult", BaseResult.Failed, false), null);
                ((IDisposable)Member(controller, "secondaryTargetLogic"))?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// The retention cleanup over the copy's location, as 205's MaintenanceScheduler builds it for a
        /// secondary pool's location with the VM's policy, run whole (it has no licence check).
        /// </summary>
        public static void RunRetentionCleanup(AgentContainer agent, Copy copy, int daysToKeep)
        {
            var backupConfig = (BackupPreloadedConfig)copy.BackupJob.PreloadedConfig;
            var job = new Job
            {
                ID = Guid.NewGuid().ToString(),
                JobType = new JobType { OperationType = JobOperationType.ExecuteRetentionCleanup, Remote = false },
                TriggerType = TriggerType.Scheduled,
                ScheduledTime = DateTime.Now,
                OperationTime = DateTime.Now,
                OperationParameters = new RetentionCleanupParameters
                {
                    CleanupLocation = copy.Location,
                    RootFolderName = "VMB9",
                    VmsRetentionSettings = new Dictionary<string, RetentionSettings>
                    {
                        [RetentionHelper.GetRetentionKey(new Lannoto.Store.Contracts.VirtualMachineIdentifier(backupConfig.VirtualMachine.VirtualMachineSystemId, copy.BackupJob.ClusterId, null))] = new RetentionSettings { BackupDaysToKeep = daysToKeep }
                    },
                    AllEncryptionKeys = new List<string> { EncryptionPassword }
                },
                PreloadedConfig = new RetentionCleanupPreloadedConfig { StoreServiceDetails = backupConfig.SblStoreServiceDetails }
            };
            var controller = Assert.IsType<RetentionCleanupController>(agent.Controller(job));

            var result = (BaseOperationResult)Call(controller, "DoWork");

            Assert.True(result.JobResult == BaseResult.Success, Errors(controller));
        }

        /// <summary>The VM's versions in the location, as the engine's restore listing (218's RestoreLocator) reads them.</summary>
        public static IList<DateTime> ListedVersions(AgentContainer agent, StandInHost host, BackupLocation location)
        {
            var factory = agent.Container.Resolve<IProviderFactory>("ProviderFactory");
            var locator = new Lannoto.Providers.BackupData.Managers.RestoreLocator("VMB9", host.InstallationId, Path.GetTempPath(),
                factory.GetIBackupHistoryManagerInstanceSbl, factory.BackupLocationPoolManager, null);
            var details = locator.GetRestoreDetails(location, Lannoto.Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine, null, System.Threading.CancellationToken.None);
            var vm = Assert.IsType<Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails>(Assert.Single(details));
            Assert.Equal("web01", vm.VirtualMachineName);
            return vm.Versions.ToList();
        }

        private static string Errors(IOperationController controller) => string.Join(" | ", controller.GetErrors()
            .SelectMany(e => e.Items).Select(i => i.ErrorCode + " " + string.Join(" ", i.ErrorParameters ?? new List<string>())));
    }
}
