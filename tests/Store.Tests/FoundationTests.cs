using System;
using System.IO;
using System.Linq;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.IO;
using Lannoto.Store.Foundation.Providers;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Xunit;

namespace Store.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void MappingDatabaseKeepsTheBackupVersionAndItsSourceFiles()
        {
            string path = Path.Combine(Path.GetTempPath(), "mapping-" + Guid.NewGuid() + ".db");
            var version = new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Utc);
            using (var db = new MappingDatabase(path))
            {
                db.Open(FileMode.CreateNew);
                db.SetBackupVersion(version);
                db.BeginTransaction();
                db.InsertFile("disk0.vhdx", 4096);
                db.CommitTransaction();
            }

            using (var db = new MappingDatabase(path))
            {
                db.Open(FileMode.Open);
                Assert.Equal(version, db.GetBackupVersion());
                var file = Assert.Single(db.GetSourceFiles());
                Assert.Equal("disk0.vhdx", file.Filename);
                Assert.Equal(4096, file.Size);
            }
        }

        [Fact]
        public void RetentionPurgeRemovesAndReturnsTheBlocksNoEntityReferences()
        {
            string path = Path.Combine(Path.GetTempPath(), "linkmaster-" + Guid.NewGuid() + ".db");
            byte[] checksum = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var block = new BlockShared { PlaintextChecksum = checksum, Location = new PPFBlockLocation(1, checksum, new ImmutableBlockAddress("v1")) };
            using (var db = new LinkMaster(path))
            {
                db.Open(FileMode.CreateNew);
                db.PPFId = 1;
                db.InsertUnlinkedBlocks(new[] { block });

                Assert.Equal(checksum, Assert.Single(db.RemoveUnreferencedBlocks(null).ToList()).PlaintextChecksum);
                Assert.Equal(0, db.GetNumberOfBlocks());
            }
        }

        [Fact]
        public void RealmPathsFollowTheRealmAndEntityLayout()
        {
            var realmId = Guid.NewGuid();
            Assert.Equal("R/" + realmId.ToString("N") + "/", BaseRealmPathProvider.GetRealmFolder("R", realmId));
            Assert.Throws<ArgumentException>(() => BaseRealmPathProvider.GetRealmFolder("R", Guid.Empty));

            string realm = BaseRealmPathProvider.GetRealmFolder("R", realmId);
            var vm = new VirtualMachineIdentifier("vm-1", "cluster", "customer");
            var paths = new RealmFolderPathProvider(realm, UncompressedFilenameProvider.Instance);
            Assert.Equal(PathHelpers.Combine(realm, "M", "E", PathHelpers.GetEntityName(vm), "Lifespan.altdb"),
                paths.GetFilePath(new FileMetadata(FileCategory.Lifespan, new EntityPayload(vm))));
        }

        [Fact]
        public void UploadEmptyFileWithOverwriteCreatesAFileThatIsNotThereYet()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var manager = new FolderBackupLocationManager(new PlainStreams(), new DriveBackupLocation { Path = folder }, folder);

            manager.UploadEmptyFile("appendix.bin", 4096, true);

            Assert.Equal(4096, new FileInfo(Path.Combine(folder, "appendix.bin")).Length);
            Directory.Delete(folder, true);
        }

        private class PlainStreams : ISmartStreamFactory
        {
            public Stream SmartCreateSafeFileStream(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare, object caller = null, string memberName = null) =>
                new FileStream(path, fileMode, fileAccess, fileShare);

            public Stream SmartCreateFileStream(string path, FileMode fileMode, FileAccess fileAccess, FileShare fileShare, FileOptions fileOptions, long expandIncrement, long expandMargin, object caller = null, string memberName = null) =>
                new FileStream(path, fileMode, fileAccess, fileShare);
        }
    }
}
