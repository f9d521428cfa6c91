using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Amazon.Runtime;
using Amazon.S3;
using Lannoto.Providers.Controllers.CdpLocalControllers;
using Lannoto.Providers.Controllers.OffsiteControllers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Xunit;

namespace Proxmox.Tests
{
    /// <summary>
    /// A Proxmox VM version, backed up into a folder location as in ProxmoxControllerTests, copied by
    /// 254's LocalSecondaryBackupController to an S3 location (MinIO type, no region: s3rver on
    /// 127.0.0.1:9000, started by .ci/cloud-emulators, keys S3RVER/S3RVER; a new bucket per test), then
    /// listed and kept by the retention cleanup there. The backup and the copy run their DoWork steps
    /// but the licence check (AllowOperation); the retention cleanup has none and runs whole.
    /// </summary>
    [Collection(nameof(AgentContainer))]
    public class S3LocationTests : IDisposable
    {
        private readonly AgentContainer agent;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "pve-s3-location-" + Guid.NewGuid().ToString("N"));
        private readonly string bucket = "lannoto-" + Guid.NewGuid().ToString("N");
        private readonly AmazonS3Client s3 = new AmazonS3Client(new BasicAWSCredentials("S3RVER", "S3RVER"),
            new AmazonS3Config { ServiceURL = "http://127.0.0.1:9000", ForcePathStyle = true });

        public S3LocationTests(AgentContainer agent)
        {
            this.agent = agent;
            s3.PutBucket(bucket);
        }

        private S3BackupLocation S3Location() => new S3BackupLocation
        {
            ID = "location-s3", BackupLocationPoolId = "pool-s3", S3Type = Lannoto.Store.Contracts.S3BackupLocationType.MinIO, Region = "", BucketName = bucket,
            Credential = new S3AccountCredential("", "S3RVER", "S3RVER")
        };

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void AVersionCopiedToTheS3LocationIsListedForRestore()
        {
            using var host = new StandInHost();
            var version = BackupAndCopy(host, out var copy);

            Assert.Equal(BaseResult.Success, copy.JobResult);
            Assert.NotEmpty(s3.ListObjectsV2(new Amazon.S3.Model.ListObjectsV2Request { BucketName = bucket }).S3Objects);
            var vm = Assert.IsType<VirtualMachineRestoreDetails>(Assert.Single(Listed(host)));
            Assert.Equal("web01", vm.VirtualMachineName);
            Assert.Equal(version, Assert.Single(vm.Versions), TimeSpan.FromMilliseconds(1));
        }

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void RetentionCleanupOverTheS3LocationKeepsTheVersionsThePolicyKeeps()
        {
            using var host = new StandInHost();
            var version = BackupAndCopy(host, out var copy);
            Assert.Equal(BaseResult.Success, copy.JobResult);

            // The job as the engine's maintenance scheduler builds it for an offsite pool's location,
            // with the VM's 30-day policy under its retention key.
            var job = new Job
            {
                ID = Guid.NewGuid().ToString(), JobType = new JobType { OperationType = JobOperationType.ExecuteRetentionCleanup },
                TriggerType = TriggerType.Scheduled, OperationTime = DateTime.Now,
                OperationParameters = new RetentionCleanupParameters
                {
                    CleanupLocation = S3Location(), RootFolderName = "VMB9", AllEncryptionKeys = new List<string> { "S3-Copy-Key-1" },
                    VmsRetentionSettings = new Dictionary<string, RetentionSettings>
                    {
                        [Lannoto.Contracts.Helpers.RetentionHelper.GetRetentionKey(new Lannoto.Store.Contracts.VirtualMachineIdentifier("100", "cluster-pve", null))] =
                            new RetentionSettings { BackupDaysToKeep = 30 }
                    }
                },
                PreloadedConfig = new RetentionCleanupPreloadedConfig { StoreServiceDetails = Store(host) }
            };
            var controller = Assert.IsType<RetentionCleanupController>(agent.Controller(job));

            var result = (BaseOperationResult)Call(controller, "DoWork");

            Assert.True(result.JobResult == BaseResult.Success, Errors(controller));
            var vm = Assert.IsType<VirtualMachineRestoreDetails>(Assert.Single(Listed(host)));
            Assert.Equal(version, Assert.Single(vm.Versions), TimeSpan.FromMilliseconds(1));
        }

        private static SblStoreServiceDetails Store(StandInHost host) => new SblStoreServiceDetails(host.InstallationId) { Address = "127.0.0.1" };

        private EntityRestoreDetails[] Listed(StandInHost host)
        {
            var factory = agent.Container.Resolve<Lannoto.Contracts.Interfaces.IProviderFactory>();
            var locator = new Lannoto.Providers.BackupData.Managers.RestoreLocator("VMB9", host.InstallationId, Path.GetTempPath(),
                factory.GetIBackupHistoryManagerInstanceSbl, factory.BackupLocationPoolManager, null);
            return locator.GetRestoreDetails(S3Location(), Lannoto.Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine, null, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// VM 100 backed up into the folder location, then its offsite copy to the S3 pool; the copy's
        /// result comes out, the backed-up version is returned.
        /// </summary>
        private DateTime BackupAndCopy(StandInHost host, out BaseOperationResult copyResult)
        {
            var settings = host.Settings;
            settings.ID = "host-pve"; settings.HostName = "pve1"; settings.HostType = HostType.Proxmox; settings.ClusterId = "cluster-pve";
            settings.HostOperatingSystemType = HostOperatingSystemType.Linux;
            var vm = new VirtualMachine { ID = "vm-db-100", HostId = settings.ID, VirtualMachineSystemId = "100", VirtualMachineName = "web01", BackupSettings = new VirtualMachineBackupSettings { CbtEnabled = true } };
            Directory.CreateDirectory(folder);
            var drive = Lannoto.Base.Drives.LocalDrives.GetLogicalDrivesSync().Where(d => folder.StartsWith(d.Name, StringComparison.Ordinal)).OrderBy(d => d.Name.Length).Last();
            var primary = new BackupLocationPool
            {
                ID = "pool-1", IsPrimary = true, BackupLocations = new List<BackupLocation>
                {
                    new LocalBackupLocation { ID = "location-1", BackupLocationPoolId = "pool-1", VolumeSerialNumber = drive.VolumeSerialNumber, DeviceId = drive.DeviceId, Directory = folder.Substring(drive.Name.Length) }
                }
            };
            Job AgentJob(JobOperationType type, BaseOperationParameters parameters, BasePreloadedConfig config) => new Job
            {
                ID = Guid.NewGuid().ToString(), HostId = settings.ID, HostName = "pve1", HostType = HostType.Proxmox, HostOperatingSystem = HostOperatingSystemType.Linux,
                VirtualMachineDbId = vm.ID, VirtualMachineSystemId = "100", VmName = "web01", ClusterId = settings.ClusterId, JobType = new JobType { OperationType = type },
                TriggerType = TriggerType.Manual, OperationTime = DateTime.Now, OperationParameters = parameters, PreloadedConfig = config
            };

            var backup = Assert.IsType<CdpProxmoxBackupController>(agent.Controller(AgentJob(JobOperationType.Backup, new BackupParameters { RetentionPolicySettings = new RetentionSettings() },
                new BackupPreloadedConfig { HostMachine = settings, VirtualMachine = vm, PrimaryRepositoryPool = primary, SblStoreServiceDetails = Store(host), LicenseDetails = new Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails() })));
            Call(backup, "StartActiveTime");
            Member(backup, "TemporaryFolderProvider", ((Lannoto.Contracts.Interfaces.IProviderFactory)Member(backup, "ProviderFactory")).GetIDisposableTempFolderProvider((Lannoto.Contracts.Interfaces.Logging.ILogProvider)Member(backup, "Logger")));
            // DoWork's steps; BackupControllerCdpProvider.AllowOperation (the licence check) is not called.
            foreach (var step in new[] { "InitialiseParameters", "InitialiseBackup", "PreAllowedOperationCalls", "PreBackupOperations", "PlatformSpecificPreBackupCalls", "PrepareBackupData", "MainBackupOperations", "AdditionalOperations", "PostBackupOperations" })
                Call(backup, step);
            var backupResult = (BaseOperationResult)Call(backup, "BuildOperationResult", BaseResult.Success, false);
            foreach (var step in new[] { "PlatformSpecificReleaseOperations", "FinaliseBackupData", "FinaliseReplication", "PlatformSpecificFollowUpOperations", "FollowUpOperations", "FollowUpOperationsCdp" })
                Call(backup, step, step.StartsWith("Finalise") ? new object[] { backupResult, null } : new object[] { backupResult });

            var copy = Assert.IsType<LocalSecondaryBackupController>(agent.Controller(AgentJob(JobOperationType.OffsiteBackup, new OffsiteCopyParameters { OffsiteBackupLocationPoolId = "pool-s3" },
                new OffsiteCopyPreloadedConfig
                {
                    HostMachine = settings, VirtualMachine = vm, PrimaryRepositoryPool = primary, StoreServiceDetails = Store(host), EncryptionKey = "S3-Copy-Key-1",
                    SecondaryRepositoryPools = new List<BackupLocationPool> { new BackupLocationPool { ID = "pool-s3", BackupLocations = new List<BackupLocation> { S3Location() } } }
                })));
            Call(copy, "StartActiveTime");
            var temp = ((Lannoto.Contracts.Interfaces.IProviderFactory)Member(copy, "ProviderFactory")).GetIDisposableTempFolderProvider((Lannoto.Contracts.Interfaces.Logging.ILogProvider)Member(copy, "Logger"), "DataTransferTemp", "");
            Member(copy, "temporaryFolderProvider", temp);
            Member(copy, "sourceWorkingDirectory", Directory.CreateDirectory(Path.Combine(temp.FolderPath, "Source")).FullName);
            Member(copy, "targetWorkingDirectory", Directory.CreateDirectory(Path.Combine(temp.FolderPath, "Target")).FullName);
            try
            {
                // DoWork's steps; its AllowOperation (the licence check) is not called.
                foreach (var step in new[] { "InitialiseParameters", "InitialiseLocations", "PreOffsiteBackupOperations", "MainOffsiteBackupOperations", "PostOffsiteBackupOperations" })
                    Call(copy, step);
                copyResult = (BaseOperationResult)Call(copy, "BuildOperationResult", BaseResult.Success, false);
                Call(copy, "SaveBackupData", copyResult, null);
            }
            catch (Exception e)
            {
                throw new Xunit.Sdk.XunitException("Copy failed: " + e + " | " + Errors(copy));
            }
            finally
            {
                ((IDisposable)Member(copy, "secondaryTargetLogic"))?.Dispose();
            }
            return backupResult.TimeStartedUtc.Value;
        }

        private static string Errors(object controller) => string.Join(" | ", ((Lannoto.Contracts.Interfaces.Controllers.IOperationController)controller).GetErrors()
            .SelectMany(e => e.Items).Select(i => i.ErrorCode + " " + string.Join(" ", i.ErrorParameters ?? new List<string>())));

        private static object Member(object target, string name, object value = null)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                if (type.GetField(name, Any) is FieldInfo field) { if (value != null) field.SetValue(target, value); return field.GetValue(target); }
                if (type.GetProperty(name, Any) is PropertyInfo property) { if (value != null) property.SetValue(target, value); return property.GetValue(target); }
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }

        private static object Call(object target, string name, params object[] args)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (method != null)
                {
                    try { return method.Invoke(target, args); }
                    catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                }
            }
            throw new MissingMethodException(target.GetType().Name, name);
        }

        public void Dispose()
        {
            s3.Dispose();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
