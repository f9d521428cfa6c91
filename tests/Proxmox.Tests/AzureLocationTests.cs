using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Azure.Storage.Blobs;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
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
    /// A Proxmox VM's version in a folder location (ProxmoxControllerTests' backup) copied offsite by
    /// 254's LocalSecondaryBackupController to an Azure blob location on azurite (.ci/cloud-emulators,
    /// its development account; a new container per test), listed from there by 218's RestoreLocator,
    /// and 254's RetentionCleanupController run over it. The copy runs behind its licence check, as
    /// the backup does: DoWork's steps in order, all but AllowOperation.
    /// </summary>
    [Collection(nameof(AgentContainer))]
    public class AzureLocationTests
    {
        private const string ConnectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;";
        private const string EncryptionPassword = "azure-location-tests";

        private readonly AgentContainer agent;

        public AzureLocationTests(AgentContainer agent)
        {
            this.agent = agent;
        }

        private sealed class Copy
        {
            public Job BackupJob;
            public DateTime Version;
            public CloudBackupLocation Location;
            public BlobContainerClient Container;
        }

        /// <summary>Backs VM 100 up into the folder location, then copies that version to a new container.</summary>
        private Copy BackUpAndCopy(StandInHost host, ProxmoxControllerTests folder)
        {
            var backupJob = folder.BackupJob(host);
            var backup = RunBehindTheLicenceCheck(Assert.IsType<CdpProxmoxBackupController>(agent.Controller(backupJob)));
            Assert.Equal(BaseResult.Success, backup.JobResult);

            var container = new BlobContainerClient(ConnectionString, "pve-copy-" + Guid.NewGuid().ToString("N"));
            container.Create();
            var location = new CloudBackupLocation
            {
                ID = "location-azure", BackupLocationPoolId = "pool-azure", CloudType = CloudBackupLocation.CloudBackupLocationType.Azure,
                ContainerName = container.Name, Credential = new UserAccountCredential("credential-azure", "devstoreaccount1", ConnectionString)
            };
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
            Assert.True(result.JobResult == BaseResult.Success, string.Join(" | ", controller.GetErrors()
                .SelectMany(e => e.Items).Select(i => i.ErrorCode + " " + string.Join(" ", i.ErrorParameters ?? new List<string>()))));
            return new Copy { BackupJob = backupJob, Version = backup.TimeStartedUtc.Value, Location = location, Container = container };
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

        /// <summary>The VM's versions in the location, as the engine's restore listing (218's RestoreLocator) reads them.</summary>
        private IList<DateTime> ListedVersions(StandInHost host, BackupLocation location)
        {
            var factory = agent.Container.Resolve<IProviderFactory>("ProviderFactory");
            var locator = new Lannoto.Providers.BackupData.Managers.RestoreLocator("VMB9", host.InstallationId, Path.GetTempPath(),
                factory.GetIBackupHistoryManagerInstanceSbl, factory.BackupLocationPoolManager, null);
            var details = locator.GetRestoreDetails(location, Lannoto.Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine, null, System.Threading.CancellationToken.None);
            var vm = Assert.IsType<Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails>(Assert.Single(details));
            Assert.Equal("web01", vm.VirtualMachineName);
            return vm.Versions.ToList();
        }

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void VersionIsCopiedToTheAzureLocationAndListedFromIt()
        {
            using var host = new StandInHost();
            using var folder = new ProxmoxControllerTests(agent);
            var copy = BackUpAndCopy(host, folder);
            try
            {
                Assert.NotEmpty(copy.Container.GetBlobs());
                Assert.Equal(copy.Version, Assert.Single(ListedVersions(host, copy.Location)), TimeSpan.FromMilliseconds(1));
            }
            finally
            {
                copy.Container.Delete();
            }
        }

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void RetentionCleanupOverTheAzureLocationKeepsTheVersionThePolicyKeeps()
        {
            using var host = new StandInHost();
            using var folder = new ProxmoxControllerTests(agent);
            var copy = BackUpAndCopy(host, folder);
            try
            {
                // The job as 205's MaintenanceScheduler builds it for a secondary pool's location.
                var vm = ((BackupPreloadedConfig)copy.BackupJob.PreloadedConfig).VirtualMachine;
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
                            [RetentionHelper.GetRetentionKey(new Lannoto.Store.Contracts.VirtualMachineIdentifier(vm.VirtualMachineSystemId, copy.BackupJob.ClusterId, null))] = new RetentionSettings { BackupDaysToKeep = 14 }
                        },
                        AllEncryptionKeys = new List<string> { EncryptionPassword }
                    },
                    PreloadedConfig = new RetentionCleanupPreloadedConfig { StoreServiceDetails = ((BackupPreloadedConfig)copy.BackupJob.PreloadedConfig).SblStoreServiceDetails }
                };
                var controller = Assert.IsType<RetentionCleanupController>(agent.Controller(job));

                var result = (BaseOperationResult)Call(controller, "DoWork");

                Assert.True(result.JobResult == BaseResult.Success, string.Join(" | ", controller.GetErrors()
                    .SelectMany(e => e.Items).Select(i => i.ErrorCode + " " + string.Join(" ", i.ErrorParameters ?? new List<string>()))));
                Assert.Equal(copy.Version, Assert.Single(ListedVersions(host, copy.Location)), TimeSpan.FromMilliseconds(1));
            }
            finally
            {
                copy.Container.Delete();
            }
        }
    }
}
