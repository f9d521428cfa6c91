/*
 * Runs the agent's store provider against a local folder location, using in-memory byte arrays as
 * disks. BackUp runs one full backup of a generated disk into a realm chosen on the folder and
 * returns the realm id and version. The round-trip test then opens a second provider with separate
 * local folders, finds that realm again, downloads the results and metadata, and restores into a
 * byte array that it compares with the original. Other tests check that a purge empties the
 * realm's versions, that a realm made by one agent is found by another, and that no realm is made
 * when creation is not allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Backup;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Contracts.Data.Locations;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Providers.DataTransfer;
using Lannoto.WindowsAgent.Providers.Paths;
using Lannoto.WindowsAgent.Providers.SblStore;
using Xunit;

namespace WindowsAgent.Tests
{
    /// <summary>
    /// The agent's store over the store library on a folder backup location, called in the order
    /// that the agent's backup and restore disk controllers call it, with the agent's own data
    /// transfer between the disk stream and the store.
    /// Sessions run disconnected (dummy locks, no dedup service, no operation service). The round
    /// trip runs under plain Mono (.ci/run, xunit's console runner, trait Host=PlainMono): under
    /// dotnet test the store's MoreLinq Choose calls fail to bind, as the test host's own
    /// System.ValueTuple and netstandard are shared into the test domain.
    /// </summary>
    public class AgentStoreTests : IDisposable
    {
        /// <summary>
        /// The restore finds the disk by the same metadata string that the backup wrote, so the two
        /// sides must use these same values.
        /// </summary>
        private const string DiskIdentifier = "Disk 0";
        private const string DiskMetadata = "PNP0--SERIAL0";

        /// <summary>
        /// xunit creates a new instance for each test, so each test gets its own root, and every
        /// agent folder and the location sit under it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "agent-store-" + Guid.NewGuid().ToString("N"));
        private readonly ITraceSource logger = new TraceSource(string.Empty, false);

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void DiskBackedUpToAFolderComesBackByteForByte()
        {
            var disk = PatternedDisk();
            var location = new FolderLocation { Path = Path.Combine(root, "location"), LocationType = LocationType.Local };
            var entity = new PhysicalMachineIdentifier("agent-test-pc", null);
            // The backup uses the "agent" profile folder and the restore below uses "other-agent",
            // so nothing the restore reads can come from the backup's local copies.
            var (realmId, version) = BackUp(location, entity, disk);

            // Restore on an agent with no local copies, in RestoreDiskController's order.
            var restorePaths = new AgentFolders(Path.Combine(root, "other-agent"));
            var restoreStore = new SblStoreProvider(location, restorePaths, new PathTimeStamps(), logger);
            var restoreTransfer = new DataTransferProvider(restoreStore, logger, restorePaths);
            restoreStore.Init(entity);
            // With false, the lookup does not create a realm, so the id found must be the one the
            // backup made on the location.
            Assert.Equal(realmId, restoreStore.FindRealmId(null, false));
            restoreStore.BackupResultsOperations = restoreStore.InitResultFile(realmId, out var resultsDownloaded, CancellationToken.None, entity);
            // This provider had no local results file, so a true flag shows the results database
            // was fetched from the location.
            Assert.True(resultsDownloaded);
            Assert.Equal(new[] { version }, restoreStore.GetAllVersions(realmId));
            var toRestore = restoreStore.BackupResultsOperations.GetResult(version);
            restoreStore.StartRestoreSession(Guid.NewGuid(), realmId, toRestore.VersionTimestamp, CancellationToken.None);
            // The source file size must equal the original disk length, because it sizes the
            // restore buffer below.
            var sourceFile = restoreStore.MappingOperations.GetSourceFileForDisk(toRestore.DiskResults.Single().DiskMetadata);
            Assert.Equal(disk.Length, sourceFile.Size);
            var localMetadataFile = restoreStore.GetMetadataFilePath(realmId, DiskIdentifier, toRestore.VersionTimestamp);
            // The metadata file must be downloaded to this agent's local path before its volume
            // details can be read.
            Assert.True(restoreStore.DownloadMetadataFile(DiskIdentifier, localMetadataFile, null, CancellationToken.None));
            var details = restoreStore.MetadataOperations.GetDiskRestoreDetails(localMetadataFile);
            var restored = new byte[sourceFile.Size];
            // A MemoryStream over a fixed array cannot grow, so the restore has to write within
            // the original 4 MB; writing past the end throws.
            using (var virtualDisk = new MemoryStream(restored, true))
            {
                restoreTransfer.RestoreTransferDisk(DiskIdentifier, DiskMetadata, null,
                    restoreStore.MappingOperations.GetTotalTransferSize(DiskMetadata), version, virtualDisk,
                    details.VolumeDetails.ToList<VolumeDetails>(), new List<string>());
            }
            restoreStore.EndRestoreSession(true);

            Assert.Empty(restoreTransfer.GetFailedBlocks());
            // No failed blocks plus byte equality show that every region came back, including the
            // third megabyte, which repeats the first.
            Assert.True(disk.SequenceEqual(restored), "The restored disk differs from the one backed up.");
        }

        [PlainMonoFact, Trait("Host", "PlainMono")]
        public void EntityPurgedFromARealmLeavesNoVersionThere()
        {
            var location = new FolderLocation { Path = Path.Combine(root, "location"), LocationType = LocationType.Local };
            var entity = new PhysicalMachineIdentifier("agent-test-pc", null);
            var (realmId, _) = BackUp(location, entity, PatternedDisk());
            // Same location and entity as the backup, but the manager has its own profile folder,
            // so the purge acts on the location and not on local copies.
            var store = new SblStoreProvider(location, new AgentFolders(Path.Combine(root, "manager")), new PathTimeStamps(), logger);
            store.Init(entity);

            // As the endpoint manager purges an endpoint's data from each of its realms.
            store.DeleteEntity(Guid.NewGuid(), entity, realmId, CancellationToken.None);

            // A fresh provider reads state only from the location: the realm is still found there,
            // but the purge has left it with no versions.
            var other = new SblStoreProvider(location, new AgentFolders(Path.Combine(root, "other-agent")), new PathTimeStamps(), logger);
            other.Init(entity);
            Assert.Equal(realmId, other.FindRealmId(null, false));
            Assert.Empty(other.GetAllVersions(realmId));
        }

        [Fact]
        public void RealmChosenOnAFolderIsFoundAgainByAnotherAgent()
        {
            var location = new FolderLocation { Path = Path.Combine(root, "location"), LocationType = LocationType.Local };
            var entity = new PhysicalMachineIdentifier("agent-test-pc", null);
            var store = new SblStoreProvider(location, new AgentFolders(Path.Combine(root, "agent")), new PathTimeStamps(), logger);
            // As in BackUp, the Init(true, true, entity) form comes before a lookup that may
            // create a realm; the Init(entity) form elsewhere comes only before lookups that must
            // find one.
            store.Init(true, true, entity);

            var realmId = store.FindRealmId(null, true);

            var other = new SblStoreProvider(location, new AgentFolders(Path.Combine(root, "other-agent")), new PathTimeStamps(), logger);
            other.Init(entity);
            Assert.Equal(realmId, other.FindRealmId(null, false));
            Assert.NotEqual(Guid.Empty, realmId);
            // The realm is stored as a folder named by the id in 32-digit "N" form under
            // LannotoWindowsAgentStore, and that folder holds Realm.altj.
            Assert.True(File.Exists(Path.Combine(root, "location", "LannotoWindowsAgentStore", realmId.ToString("N"), "Realm.altj")));
        }

        [Fact]
        public void NoRealmIsMadeWhereTheAgentMayNotCreateOne()
        {
            var location = new FolderLocation { Path = Path.Combine(root, "location"), LocationType = LocationType.Local };
            var store = new SblStoreProvider(location, new AgentFolders(Path.Combine(root, "agent")), new PathTimeStamps(), logger);
            store.Init(new PhysicalMachineIdentifier("agent-test-pc", null));

            Assert.Throws<RealmSelectionException>(() => store.FindRealmId(null, false));
            // The assertion passes if the RM folder is missing or empty, so a failed lookup must
            // not leave files in it.
            Assert.False(Directory.Exists(Path.Combine(root, "location", "LannotoWindowsAgentStore", "RM"))
                && Directory.EnumerateFiles(Path.Combine(root, "location", "LannotoWindowsAgentStore", "RM")).Any());
        }

        /// <summary>
        /// Backup, in BackupController's order; returns the realm and the version.
        /// </summary>
        private (Guid, DateTime) BackUp(FolderLocation location, PhysicalMachineIdentifier entity, byte[] disk)
        {
            var version = DateTime.UtcNow;
            // Drops the sub-second ticks, so 09:07:03.4567 becomes 09:07:03; this matches the
            // whole-second times in database file names and lets versions compare equal after a
            // round trip.
            version = version.AddTicks(-(version.Ticks % TimeSpan.TicksPerSecond));

            var paths = new AgentFolders(Path.Combine(root, "agent"));
            var store = new SblStoreProvider(location, paths, new PathTimeStamps(), logger);
            var transfer = new DataTransferProvider(store, logger, paths);
            var jobId = Guid.NewGuid();
            store.Init(true, true, entity);
            var realmId = store.FindRealmId(null, true);
            store.StartBackupSession(jobId, realmId, version, CancellationToken.None);
            // The session starts before the results file is opened, and the results are opened
            // before any entry is written to them.
            store.BackupResultsOperations = store.InitResultFile(realmId, out _, CancellationToken.None, entity);
            var result = new BackupResultEntry
            {
                JobId = jobId, RealmId = realmId, Result = ResultType.Error, OperationTimeStamp = version, VersionTimestamp = version,
                MachineName = entity.ToString(), DiskResults = new List<DiskResult>(), SnapshotDetails = new List<SnapshotDetails>()
            };
            // The entry is first written with Result Error; the same object gets its disk result
            // and Success later and is written again.
            store.BackupResultsOperations.WriteResult(result);
            // This is read after the write above, so the latest version it returns includes this
            // run's own entry.
            var previousVersion = store.BackupResultsOperations.GetLatestVersion();
            var layout = new PhysicalDiskLayout(new PhysicalDisk
            {
                Index = "0", Size = disk.Length.ToString(), BytesPerSector = "512", Pnpid = "PNP0", PSerial = "SERIAL0"
            });
            // The whole disk is one raw area of its full length at offset 0; the disk sizes are
            // given as strings with 512-byte sectors.
            layout.DiskAreaDetails.Add(0, new DiskAreaDetails { Length = disk.Length, Raw = true });
            // Disk index 0 is set up for a full backup with no earlier version (DateTime.MinValue)
            // and an empty change map.
            store.SetupBackupSession(jobId, new Dictionary<int, DiskBackupInfo>
            {
                {
                    0, new DiskBackupInfo
                    {
                        Changes = new SortedDictionary<long, long>(), DiskMetadata = DiskMetadata, FullBackupNoIncremental = true,
                        PreviousVersionTimestamp = DateTime.MinValue, DiskSize = disk.Length
                    }
                }
            }, true, CancellationToken.None, previousVersion);
            store.StartDiskBackup(DiskMetadata, DiskIdentifier);
            var metadataFile = store.GetMetadataFilePath(realmId, DiskIdentifier, version);
            // The disk stream is opened read-only, so the transfer can only read from it.
            using (var diskStream = new MemoryStream(disk, false))
            {
                transfer.BackupTransferDisk(DiskIdentifier, DiskMetadata, null, diskStream, true, false,
                    new SortedDictionary<long, long>(), 0, false);
            }
            store.MetadataOperations.SetVersionMetadata(metadataFile, DiskIdentifier, layout, new List<string>());
            result.DiskResults.Add(new DiskResult
            {
                DiskIdentifier = DiskIdentifier, DiskMetadata = DiskMetadata, OriginalSize = disk.Length,
                FullFileAvailable = true, FullScanPerformed = true
            });
            // The volume metadata and failed blocks go into the local metadata file before
            // EndDiskBackup closes the disk.
            store.MetadataOperations.AddFailedBlocks(metadataFile, transfer.GetFailedBlocks());
            store.EndDiskBackup(realmId, DiskMetadata, DiskIdentifier, null);
            store.FinishAllFilesBackup();
            result.Result = ResultType.Success;
            store.BackupResultsOperations.WriteResult(result);
            // The session has to end with success so the callers can go on to find this version.
            Assert.True(store.EndBackupSession(jobId, realmId, 0, true, null, CancellationToken.None, out _));
            return (realmId, version);
        }

        public void Dispose()
        {
            // A test that stops before any folder is made leaves no root to delete.
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// 4 MB: a seeded random megabyte, a blank one, the random one again (found again by the
        /// store's dedup) and a counting pattern.
        /// </summary>
        private static byte[] PatternedDisk()
        {
            const int Mb = 1048576;
            var disk = new byte[4 * Mb];
            var random = new byte[Mb];
            // Seed 42 makes the random megabyte the same on every run, so failures can be
            // repeated.
            new Random(42).NextBytes(random);
            Buffer.BlockCopy(random, 0, disk, 0, Mb);
            Buffer.BlockCopy(random, 0, disk, 2 * Mb, Mb);
            // The last megabyte holds i % 251, bytes 0 to 250 repeating every 251 bytes, a period
            // that divides neither 512 nor 1 MB.
            for (var i = 3 * Mb; i < disk.Length; i++)
            {
                disk[i] = (byte)(i % 251);
            }
            return disk;
        }

        /// <summary>
        /// The tests set only Path and LocationType; the other members stay null.
        /// </summary>
        private sealed class FolderLocation : ILocationDetails
        {
            public string Path { get; set; }
            public string NetworkDomain { get; set; }
            public string NetworkUsername { get; set; }
            public string NetworkPassword { get; set; }
            public LocationType LocationType { get; set; }
            public CloudLocationDetails CloudLocationDetails { get; set; }
        }

        /// <summary>
        /// The agent's folders under a test folder rather than the machine-wide program data.
        /// </summary>
        private sealed class AgentFolders : IFolderPaths
        {
            /// <summary>
            /// Every folder below comes from the profile folder, so two instances with different
            /// profile folders share no local files.
            /// </summary>
            public AgentFolders(string profileFolder) => ProfileFolder = profileFolder;

            public string ProfileFolder { get; }
            public string ControllerLogsFolder => Path.Combine(ProfileFolder, "Logs");
            public string OverrideFolder => Path.Combine(ProfileFolder, "Overrides");
            public string VssLogsFolder => Path.Combine(ProfileFolder, "VssLogs");
            public string WorkingFolder => Path.Combine(ProfileFolder, "Working");
            public string MountsFolder => Path.Combine(WorkingFolder, "Mounts");
            /// <summary>
            /// Databases sit directly in the working folder, not in a subfolder of it.
            /// </summary>
            public string DatabaseFolder => WorkingFolder;
            public string ShadowCopyDetailsOverridePath => Path.Combine(OverrideFolder, "shadow_copy_details.txt");
        }
    }
}
