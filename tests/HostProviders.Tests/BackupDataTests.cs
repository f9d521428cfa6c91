using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Castle.DynamicProxy;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Providers.BackupData.Managers;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Data.Enums;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Xunit;
using BackupFile = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile;
using BackupHistory = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory;
using RestoreStatus = Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails.VirtualMachineRestoreStatus;
using VirtualMachineRestoreDetails = Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails;

namespace HostProviders.Tests
{
    /// <summary>
    /// The backup data part (218): which locations a restore is looked up in, how a virtual
    /// machine's history becomes restorable versions and disks, and the history queries that
    /// milestones and billed sizes rest on (over a real SQLite backup data database).
    /// </summary>
    public class BackupDataTests
    {
        private static readonly ProxyGenerator Proxies = new ProxyGenerator();
        private static readonly DateTime T1 = new DateTime(2026, 1, 1, 1, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime T2 = T1.AddHours(1);
        private static readonly DateTime T3 = T1.AddHours(2);
        private static readonly DateTime T4 = T1.AddHours(3);

        [Fact]
        public void RestoresAreLookedUpInLocalDisksNotOnAHostAndInNetworkAndCloudLocations()
        {
            var attached = new LocalBackupLocation { ConnectedToHost = new BackupLocationParentHost() };

            Assert.True(RestoreLocator.SupportsBackupLocation(new LocalBackupLocation()));
            Assert.False(RestoreLocator.SupportsBackupLocation(attached));
            Assert.True(RestoreLocator.SupportsBackupLocation(new NetworkBackupLocation()));
            Assert.True(RestoreLocator.SupportsBackupLocation(new S3BackupLocation()));
            Assert.True(RestoreLocator.SupportsBackupLocation(new CloudBackupLocation()));
            Assert.False(RestoreLocator.SupportsBackupLocation(new ServerBackupLocation()));
            // A disk on a host is asked of that host's backup agent, the offsite server of itself.
            Assert.True(BackupAgentClientRestoreLocator.SupportsBackupLocation(attached));
            Assert.False(BackupAgentClientRestoreLocator.SupportsBackupLocation(new LocalBackupLocation()));
            Assert.True(AosClientRestoreLocator.SupportsBackupLocation(new ServerBackupLocation()));
        }

        [Fact]
        public void ALocationThatNoLocatorServesIsRefused()
        {
            var locator = new AgentRestoreLocator("VMB9", null, Path.GetTempPath(), null, null, null, null);

            Assert.Throws<NotSupportedException>(() => locator.GetRestoreDetails(new DataStoreBackupLocation(), EntityIdentifier.EntityTypes.VirtualMachine, null, CancellationToken.None));
        }

        [Fact]
        public void OnlySuccessfulUnmaintainedEntriesOfTheLatestFormatBecomeVersionsOncePerTime()
        {
            var asked = new List<object[]>();
            var history = new[]
            {
                Entry(T1, "first name"),
                Entry(T2, "later name", maintained: true),
                Entry(T3, "later name", format: BackupVersionFormat.Version7),
                Entry(T1, "later name"),
                Entry(T4, "later name"),
            };

            var details = Obtain(call =>
            {
                if (call.Method.Name == "GetLatestHistoryEntries")
                {
                    asked.Add(call.Arguments);
                    return history;
                }
                return null;
            });

            Assert.Equal(RestoreStatus.Ready, details.RestoreStatus);
            Assert.Equal(new[] { T1, T4 }, details.Versions);
            Assert.Equal(new[] { T1, T4 }, details.VersionDetails.Select(v => v.Version));
            // The identity comes from the latest entry.
            Assert.Equal("later name", details.VirtualMachineName);
            var args = Assert.Single(asked);
            Assert.Equal(BaseResult.Success, args[1]);
            Assert.Equal(Sorting.Ascending, args[4]);
        }

        [Fact]
        public void AVirtualMachineRenamedMovedOrReKeyedSinceItsFirstBackupIsReportedAsItIsNow()
        {
            var first = Entry(T1, "old name");
            first.HostName = "old host";
            first.ClusterName = "old cluster";
            first.ECHash = "old hash";
            var latest = Entry(T2, "new name");
            latest.HostName = "new host";
            latest.ClusterName = "new cluster";
            latest.ECHash = "new hash";

            var details = Obtain(call => call.Method.Name == "GetLatestHistoryEntries" ? new[] { first, latest } : null);

            Assert.Equal(new[] { T1, T2 }, details.Versions);
            Assert.Equal("new name", details.VirtualMachineName);
            Assert.Equal("new host", details.HostName);
            Assert.Equal("new cluster", details.ClusterName);
            Assert.Equal("new hash", details.EcHash);
        }

        [Fact]
        public void DisksOfOldProductsOrNotInADiskFormatCannotBeRestoredAndHyperVChainsKeepTheirRoot()
        {
            var parent = new BackupFile { PlatformFilePath = @"C:\vm\disk.vhdx", ParentPath = "Parent", BackupFileName = "1" };
            var child = new BackupFile { PlatformFilePath = @"C:\vm\disk_1.avhdx", ParentPath = @"C:\vm\disk.vhdx", BackupFileName = "2" };
            var skipped = new BackupFile { PlatformFilePath = @"C:\vm\gone.vhdx", Maintained = true };
            var hyperV = Entry(T1, "vm", files: new[] { parent, child, skipped });
            hyperV.HostOperatingSystem = HostOperatingSystemType.WindowsServer2012;
            var old = Entry(T2, "vm", files: new[] { new BackupFile { PlatformFilePath = @"C:\vm\disk.vhdx" } });
            old.ProductVersion = "7.5.5.9";
            var nutanix = Entry(T3, "vm", files: new[] { new BackupFile { PlatformFilePath = "/vm/disk.raw" } });
            nutanix.HostType = HostType.Nutanix;
            var other = Entry(T4, "vm", files: new[] { new BackupFile { PlatformFilePath = "/vm/disk.raw", ParentPath = "Parent" } });

            var details = Obtain(call => call.Method.Name == "GetLatestHistoryEntries" ? new[] { hyperV, old, nutanix, other } : null);

            var disks = details.VersionDetails.Select(v => v.VersionRestoreDiskDetails).ToArray();
            Assert.Equal(2, disks[0].Count);
            Assert.Equal(RestoreDiskNotSupportedReason.None, disks[0][0].NotSupportedReason);
            Assert.True(disks[0][0].IsParent && disks[0][0].IsRoot);
            Assert.Equal(RestoreDiskNotSupportedReason.FileNotRestoreable, disks[0][1].NotSupportedReason);
            Assert.False(disks[0][1].IsParent || disks[0][1].IsRoot);
            Assert.Equal(RestoreDiskNotSupportedReason.IncompatibleProductVersion, disks[1][0].NotSupportedReason);
            Assert.Equal(RestoreDiskNotSupportedReason.None, disks[2][0].NotSupportedReason);
            Assert.Equal(RestoreDiskNotSupportedReason.FileNotRestoreable, disks[3][0].NotSupportedReason);
            // Off Hyper-V every disk stands alone.
            Assert.True(disks[3][0].IsRoot);
            Assert.False(disks[3][0].IsParent);
        }

        [Fact]
        public void AVirtualMachineWithoutVersionsOrBackupDataIsNeverBackedUpAndAFailureIsAnError()
        {
            Assert.Equal(RestoreStatus.NeverBackedUp, Obtain(call => call.Method.Name == "GetLatestHistoryEntries" ? new BackupHistory[0] : null).RestoreStatus);
            Assert.Equal(RestoreStatus.NeverBackedUp, Obtain(call =>
            {
                if (call.Method.Name == "GetOrCreateBackupData")
                    throw new StoreFileNotFoundException("BackupData.altdb");
                return null;
            }).RestoreStatus);
            Assert.Equal(RestoreStatus.Error, Obtain(call =>
            {
                if (call.Method.Name == "GetOrCreateBackupData")
                    throw new IOException("unreadable");
                return null;
            }).RestoreStatus);
        }

        [Fact]
        public void MilestonesLeaveOutFailedAndNonMilestoneEntriesAndTheProtectedSizeAlsoMaintainedOnes()
        {
            var folder = Path.Combine(Path.GetTempPath(), "bdata-" + Guid.NewGuid().ToString("N"));
            try
            {
                var entity = new VirtualMachineIdentifier("vm", "cluster", "customer");
                var manager = new BackupHistoryManager(new SqliteProvider(DefaultSources.Main), FakeStore(), entity, folder, "BackupData.altdb", CancellationToken.None);
                manager.GetOrCreateBackupData(CancellationToken.None);

                manager.AddHistoryEntry(Row(T1, BaseResult.Success, CdpBackupHistoryType.Scheduled, original: 100, delta: 5));
                manager.AddHistoryEntry(Row(T2, BaseResult.Success, CdpBackupHistoryType.Forced, original: 100, delta: 50));
                manager.AddHistoryEntry(Row(T3, BaseResult.Failed, CdpBackupHistoryType.Scheduled, original: 100, delta: 60));
                var maintained = Row(T3.AddMinutes(1), BaseResult.Success, CdpBackupHistoryType.Manual, original: 100, delta: 70);
                maintained.Maintained = true;
                manager.AddHistoryEntry(maintained);
                manager.AddHistoryEntry(Row(T4, BaseResult.Success, CdpBackupHistoryType.CdpMilestone, original: 100, delta: 7));

                Assert.Equal(new[] { T4, T3.AddMinutes(1), T1 }, manager.GetAllSuccessfulMilestones(entity, Order.Descending).ToArray());
                // The first counted entry's whole size and each later one's change: 100 + 7.
                Assert.Equal(107, manager.GetTotalProtectedVmDataSize());
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AFileWithoutAPreviousVersionReadsBackWithoutOne()
        {
            var folder = Path.Combine(Path.GetTempPath(), "bdata-" + Guid.NewGuid().ToString("N"));
            try
            {
                var entity = new VirtualMachineIdentifier("vm", "cluster", "customer");
                var manager = new BackupHistoryManager(new SqliteProvider(DefaultSources.Main), FakeStore(), entity, folder, "BackupData.altdb", CancellationToken.None);
                manager.GetOrCreateBackupData(CancellationToken.None);
                var first = Row(T1, BaseResult.Success, CdpBackupHistoryType.Scheduled, original: 100, delta: 100);
                first.Files = new List<BackupFile> { new BackupFile { ID = "f1", Key = "scsi0", SourceFilePath = "scsi0", OperationTimestamp = T1, VersionTimestamp = T1 } };
                var second = Row(T2, BaseResult.Success, CdpBackupHistoryType.Scheduled, original: 100, delta: 5);
                second.Files = new List<BackupFile> { new BackupFile { ID = "f2", Key = "scsi0", SourceFilePath = "scsi0", OperationTimestamp = T2, VersionTimestamp = T2, PreviousTimestamp = T1 } };
                manager.AddHistoryEntry(first);
                manager.AddHistoryEntry(second);

                // The offsite server's restore refuses a file whose previous version is not UTC.
                Assert.Null(Assert.Single(manager.GetHistoryEntry(T1, TimestampType.VersionTimestamp).Files).PreviousTimestamp);
                var previous = Assert.Single(manager.GetHistoryEntry(T2, TimestampType.VersionTimestamp).Files).PreviousTimestamp;
                Assert.Equal(T1, previous);
                Assert.Equal(DateTimeKind.Utc, previous.Value.Kind);
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnUpdatedEntryReadsBackWithItsNewHostTypeVersionAndTimezone()
        {
            var folder = Path.Combine(Path.GetTempPath(), "bdata-" + Guid.NewGuid().ToString("N"));
            try
            {
                var entity = new VirtualMachineIdentifier("vm", "cluster", "customer");
                var manager = new BackupHistoryManager(new SqliteProvider(DefaultSources.Main), FakeStore(), entity, folder, "BackupData.altdb", CancellationToken.None);
                manager.GetOrCreateBackupData(CancellationToken.None);
                var entry = Row(T1, BaseResult.Success, CdpBackupHistoryType.Scheduled, original: 100, delta: 100);
                manager.AddHistoryEntry(entry);

                entry.HostType = HostType.Nutanix;
                entry.ProductVersion = "9.1.0.0";
                entry.TimezoneId = "W. Europe Standard Time";
                manager.UpdateHistoryEntry(entry);

                var stored = manager.GetHistoryEntry(T1, TimestampType.VersionTimestamp);
                Assert.Equal(HostType.Nutanix, stored.HostType);
                Assert.Equal("9.1.0.0", stored.ProductVersion);
                Assert.Equal("W. Europe Standard Time", stored.TimezoneId);
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        private static BackupHistory Row(DateTime time, BaseResult result, CdpBackupHistoryType type, long original, long delta)
        {
            return new BackupHistory(time, time)
            {
                BackupResult = result,
                CdpBackupHistoryType = type,
                OriginalSize = original,
                DeltaSize = delta,
                ProductVersion = "9.0.0.0",
                BackupVersionFormat = BackupVersionFormat.Version9,
                Files = new List<BackupFile>()
            };
        }

        private static BackupHistory Entry(DateTime time, string name, bool maintained = false, BackupVersionFormat format = BackupVersionFormat.Version9, BackupFile[] files = null)
        {
            return new BackupHistory(time, time)
            {
                BackupResult = BaseResult.Success,
                VirtualMachineName = name,
                Maintained = maintained,
                BackupVersionFormat = format,
                ProductVersion = "9.0.0.0",
                Files = files ?? new BackupFile[0]
            };
        }

        /// <summary>
        /// The restore details of one virtual machine over a history manager faked at its interface.
        /// </summary>
        private static VirtualMachineRestoreDetails Obtain(Func<IInvocation, object> history)
        {
            var provider = new VirtualMachineRestoreDetailsProvider((store, entity, folder, file, token) => Fake<IBackupHistoryManager>(history));

            return (VirtualMachineRestoreDetails)provider.ObtainRestoreDetails(new LocalBackupLocation(), Guid.NewGuid(),
                new VirtualMachineIdentifier("vm", "cluster", "customer"), null, Path.GetTempPath(), CancellationToken.None);
        }

        /// <summary>
        /// A store in which the entity has no backup data yet, so the manager creates its database.
        /// </summary>
        private static IStoreQueryOperation FakeStore()
        {
            var realm = Guid.NewGuid();
            return Fake<IStoreQueryOperation>(call =>
            {
                if (call.Method.Name == "get_RealmId")
                    return realm;
                if (call.Method.Name == "DownloadEntityCustomFileFromBackupLocation")
                    throw new StoreFileNotFoundException("BackupData.altdb");
                return null;
            });
        }

        private static T Fake<T>(Func<IInvocation, object> answer) where T : class
        {
            return (T)Proxies.CreateInterfaceProxyWithoutTarget(typeof(T), new Answer(answer));
        }

        private sealed class Answer : IInterceptor
        {
            private readonly Func<IInvocation, object> answer;

            public Answer(Func<IInvocation, object> answer)
            {
                this.answer = answer;
            }

            public void Intercept(IInvocation invocation)
            {
                var value = answer(invocation);
                var type = invocation.Method.ReturnType;
                invocation.ReturnValue = value ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
            }
        }
    }
}
