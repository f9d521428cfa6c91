using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.VSS.Repo;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.VssRepo;
using Lannoto.Providers.VssRepo.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Xunit;

namespace Snapshot.Tests
{
    /// <summary>
    /// The VSS repository keeps each snapshot request with its volumes, machines and the jobs that
    /// still need it, so later backups can reuse a snapshot.
    /// </summary>
    public class VssRepoTests
    {
        private static VssRepoProvider NewRepo()
        {
            var details = new ConnectionStringDetails { DataSource = Path.Combine(Path.GetTempPath(), "vssrepo-" + Guid.NewGuid() + ".db") };
            var database = new SqliteProvider(DefaultSources.Main);
            var repo = new VssRepoProvider(database, new DataDefinitionBuilder(database, details), details, null, null);
            repo.CreateSchema();
            return repo;
        }

        private static SnapshotRequest Request(string id, params string[] volumes)
        {
            var volumeDetails = new List<VolumeDetail>();
            foreach (var volume in volumes)
            {
                volumeDetails.Add(new VolumeDetail { SnapshotRequestId = id, SnapshotId = Guid.NewGuid().ToString(), VolumeIdentifier = volume });
            }

            return new SnapshotRequest
            {
                SnapshotRequestId = id,
                SnapshotSetId = Guid.NewGuid().ToString(),
                ClusterId = "cluster",
                HostId = "host",
                RequestTimestamp = DateTime.UtcNow,
                LastHeartBeatTimestamp = DateTime.UtcNow,
                SnapshotDetails = "{}",
                HostOperatingSystemType = HostOperatingSystemType.WindowsServer2012R2,
                UsingCbt = true,
                JobIds = new List<string> { "job-1", "job-2" },
                VirtualMachineSystemIds = new List<string> { "vm" },
                VirtualMachineDetails = new List<VirtualMachineBase> { new VirtualMachineBase { VirtualMachineSystemId = "vm" } },
                Volumes = new List<string>(volumes),
                VolumeDetails = volumeDetails
            };
        }

        [Fact]
        public void AStoredSnapshotIsReusedOnlyByRequestsItCovers()
        {
            var repo = NewRepo();
            using (var uow = repo.GetVssUow(false))
            {
                uow.SnapshotRequests.Insert(Request("request", "A", "B"));
                uow.SaveChanges();
            }

            using (var uow = repo.GetVssUow(true))
            {
                var hourAgo = DateTime.UtcNow.AddHours(-1);
                var match = uow.SnapshotRequests.GetMatchingCrashConsistentSnapshotRequest("cluster", null, new List<string> { "A" }, hourAgo, true);
                Assert.Equal("request", match.SnapshotRequestId);
                Assert.Equal(2, match.VolumeDetails.Count);

                Assert.Null(uow.SnapshotRequests.GetMatchingCrashConsistentSnapshotRequest("cluster", null, new List<string> { "A", "D" }, hourAgo, true));
                Assert.Null(uow.SnapshotRequests.GetMatchingCrashConsistentSnapshotRequest("other", null, new List<string> { "A" }, hourAgo, true));
                Assert.Null(uow.SnapshotRequests.GetMatchingCrashConsistentSnapshotRequest("cluster", null, new List<string> { "A" }, DateTime.UtcNow.AddHours(1), true));
            }
        }

        [Fact]
        public void AJobsInterestIsDroppedAloneAndADeletedRequestIsGone()
        {
            var repo = NewRepo();
            using (var uow = repo.GetVssUow(false))
            {
                uow.SnapshotRequests.Insert(Request("request", "A"));
                uow.SnapshotRequests.RemoveJob("job-1");
                uow.SaveChanges();
            }

            using (var uow = repo.GetVssUow(false))
            {
                Assert.Equal(new[] { "job-2" }, uow.SnapshotRequests.Get("request").JobIds);
                uow.SnapshotRequests.DeleteSnapshotRequest("request");
                uow.SaveChanges();
            }

            using (var uow = repo.GetVssUow(true))
            {
                Assert.False(uow.SnapshotRequests.Exists("request"));
            }
        }

        [Fact]
        public void AReadyCrashConsistentSnapshotWithNoMachineListIsSaved()
        {
            var repo = NewRepo();
            var queue = new Lannoto.Providers.Snapshot.SnapshotQueue.SnapshotQueue(Stub.Of<IConfig>((m, a) => null), repo, null, new BlankLogProvider());
            var item = queue.TakeCrashConsistentSnapshot("group", "job-3", "cluster", "host", HostOperatingSystemType.WindowsServer2012R2,
                null, new List<string> { "A" }, false, true);
            using (var uow = repo.GetVssUow(false))
            {
                uow.SnapshotRequests.Insert(Request(item.SnapshotId, "A"));
                uow.SaveChanges();
            }

            queue.SnapshotReady(item, "{}", Guid.NewGuid().ToString(), new List<VolumeDetail>(), true);

            using (var uow = repo.GetVssUow(true))
            {
                Assert.Contains("job-3", uow.SnapshotRequests.Get(item.SnapshotId).JobIds);
            }
        }
    }
}
