using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using Lannoto.Providers.HyperCbt.Helpers;
using Lannoto.Providers.Snapshot;
using Lannoto.Providers.Snapshot.Operations;
using Lannoto.Providers.SnapshotFacade;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Xunit;
using SnapshotQueue = Lannoto.Providers.Snapshot.SnapshotQueue.SnapshotQueue;
using VolumeDetail = Lannoto.Contracts.Data.VSS.Repo.VolumeDetail;

namespace Snapshot.Tests
{
    /// <summary>
    /// The snapshot queue's bookkeeping: which VMs of a backup group share snapshots, and which
    /// request may take a snapshot while others of its cluster wait.
    /// </summary>
    public class SnapshotQueueTests
    {
        private static SnapshotQueue NewQueue()
        {
            return new SnapshotQueue(Stub.Of<IConfig>((m, a) => null), Stub.Of<IVssRepo>((m, a) => null), null, new BlankLogProvider());
        }

        private static SnapshotQueueItem Take(SnapshotQueue queue, string jobId, HostOperatingSystemType os)
        {
            return queue.TakeCrashConsistentSnapshot("group", jobId, "cluster", "host", os,
                new List<VirtualMachineBase> { new VirtualMachineBase { VirtualMachineSystemId = "vm-" + jobId } },
                new List<string> { "C:" }, false, true);
        }

        [Fact]
        public void OneSnapshotAtATimePerClusterAndAReady2012SnapshotLeavesTheQueue()
        {
            var queue = NewQueue();
            var first = Take(queue, "1", HostOperatingSystemType.WindowsServer2012R2);
            var second = Take(queue, "2", HostOperatingSystemType.WindowsServer2012R2);
            var otherOs = Take(queue, "3", HostOperatingSystemType.WindowsServer2012);

            Assert.True(queue.CanTakeSnapshot(first, out var updated));
            Assert.True(updated.Active);
            Assert.False(queue.CanTakeSnapshot(second, out _));
            Assert.True(queue.CanTakeSnapshot(otherOs, out _));

            queue.SnapshotReady(first, "details", Guid.NewGuid().ToString(), new List<VolumeDetail>(), false);

            Assert.False(queue.Queue.ContainsKey(first.SnapshotId));
            Assert.True(queue.CanTakeSnapshot(second, out _));
        }

        [Fact]
        public void AGroupSharesSnapshotsOnlyForVmsOf2008R2To2012R2Hosts()
        {
            var queue = NewQueue();
            Func<string, HostOperatingSystemType, GroupItemIdentifier> vm = (id, os) => new GroupItemIdentifier
            {
                ClusterHostVmIdentifier = new ClusterHostVmIdentifier { ClusterId = "cluster", HostId = "host", VirtualMachineSystemId = id },
                HostOperatingSystemType = os
            };

            queue.AddGroup("group", new List<GroupItemIdentifier>
            {
                vm("old", HostOperatingSystemType.WindowsServer2008R2),
                vm("current", HostOperatingSystemType.WindowsServer2012R2),
                vm("newer", HostOperatingSystemType.WindowsServer2016)
            });

            var grouped = queue.GetGroupHostVirtualMachines("group", "HOST").Select(x => x.VirtualMachineSystemId);
            Assert.Equal(new[] { "old", "current" }, grouped);
        }
    }

    /// <summary>
    /// Volume bitmaps are stored compressed and checked against the hash of their raw bits.
    /// </summary>
    public class VolumeBitmapTests
    {
        [Fact]
        public void ACompressedBitmapComesBackWithItsBitsAndAChangedBitFailsTheHashCheck()
        {
            var bits = new byte[4096];
            bits[17] = 0x81;
            bits[4000] = 0x01;
            var bitmap = new VolumeBitmap(VolumeBitmap.BitmapFormat.Raw, (byte[])bits.Clone(), 16384);
            bitmap.ComputeHash();

            bitmap.Compress();
            Assert.Equal(VolumeBitmap.CompressionAlgorithm.QuickLZ, bitmap.CompressionAlgo);
            bitmap.Decompress();

            Assert.Equal(bits, bitmap.Bits);
            Assert.True(bitmap.CheckHash());
            bitmap.Bits[5] ^= 0x10;
            Assert.False(bitmap.CheckHash());
        }
    }

    /// <summary>
    /// The bitmap database records each volume snapshot with its set, volume, bitmap and the
    /// snapshot before it, which CBT reads changes against.
    /// </summary>
    public class BitmapDatabaseTests
    {
        [Fact]
        public void AVolumeSnapshotIsRecordedOnceWithItsPredecessorAndBitmap()
        {
            var path = Path.Combine(Path.GetTempPath(), "bitmaps-" + Guid.NewGuid() + ".db");
            using (var database = new BitmapDatabase(path, new BlankLogProvider()))
            {
                database.Open(FileMode.CreateNew);
                var volume = new Lannoto.Contracts.Data.VSS.VolumeDetail { SystemId = "volume", ClusterLabel = "" };
                Assert.Throws<InvalidOperationException>(() => database.AddOrIgnoreSetSnapshot(new SetSnapshotDetail { SystemId = "local", Timestamp = DateTime.Now }));

                var first = new VolumeSnapshotDetail { SystemId = "first", Volume = volume, SetSnapshot = new SetSnapshotDetail { SystemId = "set-1", Timestamp = DateTime.UtcNow.AddDays(-1) } };
                var second = new VolumeSnapshotDetail
                {
                    SystemId = "second", Volume = volume, PreviousVolumeSnapshot = first,
                    SetSnapshot = new SetSnapshotDetail { SystemId = "set-2", Timestamp = DateTime.UtcNow },
                    Bitmap = new VolumeBitmap(VolumeBitmap.BitmapFormat.Raw, new byte[8], 16384, VolumeBitmap.CompressionAlgorithm.QuickLZ, 42, 8)
                };
                foreach (var snapshot in new[] { first, second })
                {
                    database.AddOrIgnoreSetSnapshot(snapshot.SetSnapshot);
                    database.AddOrIgnoreVolume(snapshot.Volume);
                }

                Assert.True(database.AddOrIgnoreVolumeSnapshot(second));
                var id = second.Id;
                Assert.False(database.AddOrIgnoreVolumeSnapshot(second));
                Assert.Equal(id, second.Id);

                var stored = database.GetVolumeSnapshot("SECOND");
                Assert.Equal("first", stored.PreviousVolumeSnapshot.SystemId);
                Assert.Equal(42UL, stored.Bitmap.BitmapHash);
                Assert.Equal(VolumeBitmap.CompressionAlgorithm.QuickLZ, stored.Bitmap.CompressionAlgo);
            }
        }

        [Fact]
        public void AFullVolumeSnapshotStoredAgainIsLeftAsItIs()
        {
            var basePath = Path.Combine(Path.GetTempPath(), "bitmapstore-" + Guid.NewGuid());
            var overrides = new Lannoto.Contracts.Data.Overrides.OverrideSettings
            {
                VolumeBitmapStoreOverrides = Stub.Of<Lannoto.Contracts.Interfaces.Overrides.IOverride<Lannoto.Contracts.Data.CBT.VolumeBitmapStoreOverrides>>((m, a) => null)
            };
            using (var store = new Lannoto.Providers.Snapshot.Store.VolumeBitmapStore(basePath, Stub.Of<Lannoto.Contracts.Interfaces.Overrides.IOverrideProvider>((m, a) => overrides),
                new Lannoto.Providers.Snapshot.Ioc.Simple.VolumeBitmapPathProviderFactory(), new BlankLogProvider()))
            {
                var full = new VolumeSnapshotDetail
                {
                    SystemId = "full", Volume = new Lannoto.Contracts.Data.VSS.VolumeDetail { SystemId = "volume", ClusterLabel = "" },
                    SetSnapshot = new SetSnapshotDetail { SystemId = "set-1", Timestamp = DateTime.UtcNow }
                };
                store.StoreBitmap(full);
                store.StoreBitmap(full);
            }
        }
    }

    /// <summary>
    /// The snapshot facade checks a request before it reaches the VSS manager and reports
    /// failures as results.
    /// </summary>
    public class SnapshotHandlerTests
    {
        private static SnapshotHandler Handler(List<string> drives, List<string> calls)
        {
            var vss = Stub.Of<IVssManager>((m, a) =>
            {
                calls.Add(m.Name);
                if (m.Name == "GetDrivesToShadow") return drives;
                if (m.Name.EndsWith("SnapshotRequest")) return new SnapshotResult { SnapshotStatus = SnapshotResultStatus.Requested };
                return null;
            });
            return new SnapshotHandler(vss, Stub.Of<ICbtProvider>((m, a) => null), new BlankLogProvider());
        }

        private static SnapshotResult Get(SnapshotHandler handler, bool appConsistent, DateTime newerThan)
        {
            return handler.GetSnapshot("group", "cluster", "host", HostOperatingSystemType.WindowsServer2012R2, "job",
                new List<VirtualMachineBase> { new VirtualMachineBase() }, appConsistent, newerThan, false, true);
        }

        [Fact]
        public void ASnapshotAgeNotInUtcFailsWithASignalledResultAndNoRequest()
        {
            var calls = new List<string>();
            var result = Get(Handler(new List<string> { "C:" }, calls), true, DateTime.Now);

            Assert.Equal(SnapshotResultStatus.FailedWithError, result.SnapshotStatus);
            Assert.True(result.SnapshotReady.WaitOne(0));
            Assert.Empty(calls);
        }

        [Fact]
        public void NoVolumesToShadowFailsAndAnAppConsistentRequestTakesTheAppConsistentPath()
        {
            var calls = new List<string>();
            var failed = Get(Handler(new List<string>(), calls), true, DateTime.UtcNow);
            Assert.Equal(SnapshotResultStatus.FailedWithError, failed.SnapshotStatus);
            Assert.Equal("ALTERR_SNAPSHOTHANDLER_001", Assert.Single(failed.SnapshotError.Items).ErrorCode);

            calls.Clear();
            var requested = Get(Handler(new List<string> { "C:" }, calls), true, DateTime.UtcNow);
            Assert.Equal(SnapshotResultStatus.Requested, requested.SnapshotStatus);
            Assert.Equal(new[] { "GetDrivesToShadow", "GetAppConsistentSnapshotRequest" }, calls);
        }
    }

    /// <summary>
    /// A CBT changeset lists changed ranges; backups read them as 128 KiB blocks.
    /// </summary>
    public class ChangeSetTests
    {
        [Fact]
        public void ChangedRangesBecomeThe128KiBBlocksHoldingTheirBytes()
        {
            var file = Path.Combine(Path.GetTempPath(), "changeset-" + Guid.NewGuid() + ".txt");
            File.WriteAllLines(file, new[] { "100000|200000|Write", "1048576|1|Write", "2097152|0|Eof" });
            try
            {
                ChangeSetDataParser.GetChangeSetChangedBlocks(file, new BlankLogProvider(), out var blocks);
                Assert.Equal(new long[] { 0, 131072, 262144, 1048576 }, blocks);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
