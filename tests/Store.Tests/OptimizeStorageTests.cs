/*
 * Covers the storage optimization tool and the paths it depends on. Main must reject a realm
 * argument that is not a GUID with a syntax error exit code. RepositoryPathProvider must build the
 * dedup repository path inside a folder location and refuse an object store.
 * LocalBackupLocationPreparer must find a local location by its volume serial number and require
 * its folder. That last test works on a real temp folder, which it deletes afterwards.
 */
using System;
using System.IO;
using Lannoto.Base.Drives;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.DriveManagement;
using Lannoto.Tools.OptimizeStorageTool;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Xunit;

namespace Store.Tests
{
    public class OptimizeStorageTests
    {
        [Fact]
        public void ToolRefusesARealmThatIsNoGuid()
        {
            // Main returns the exit code instead of ending the process, so the test can compare
            // it.
            Assert.Equal((int)OptimizeExitCodes.COMMAND_SYNTAX_ERROR,
                Program.Main(new[] { "-l", Path.GetTempPath(), "-r", "not-a-guid" }));
        }

        [Fact]
        public void DedupRepositoryLivesInAFolderLocationAndRefusesObjectStores()
        {
            var local = new Lannoto.Contracts.Data.Config.LocalBackupLocation { Directory = "store" };
            local.SetDeviceId("D:");
            // Device D: and directory "store" give D:\store, with the repository folder name
            // appended.
            Assert.Equal(Path.Combine("D:\\store", "V7S"), new RepositoryPathProvider(local, "V7S").BasePath);

            var s3 = new Lannoto.Contracts.Data.Config.S3BackupLocation { BucketName = "bucket" };
            // An S3 location has no folder to hold the repository, so the constructor throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new RepositoryPathProvider(s3, "V7S"));
        }

        [Fact]
        public void LocalLocationIsFoundByItsVolumeAndNeedsItsFolder()
        {
            // A real folder is needed, because the preparer resolves the actual volume it lives
            // on.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                var root = Path.GetPathRoot(folder);
                var preparer = new LocalBackupLocationPreparer(new DirectDriveProvider());

                var unknownVolume = new LocalBackupLocation { VolumeSerialNumber = "no-such-volume", Directory = folder.Substring(root.Length) };
                // An unknown volume serial fails with a plain Exception whose message is only the
                // error code.
                Assert.Equal("ALTERR_LOCATIONPROVIDER_010", Assert.Throws<Exception>(() => preparer.Prepare(unknownVolume)).Message);

                var volume = LocalDrives.GetSingleDrive(root).VolumeSerialNumber;
                // The right volume with a folder that does not exist gives
                // DirectoryNotFoundException.
                var missingFolder = new LocalBackupLocation { VolumeSerialNumber = volume, Directory = folder.Substring(root.Length) + "-missing" };
                Assert.Throws<DirectoryNotFoundException>(() => preparer.Prepare(missingFolder));

                var location = new LocalBackupLocation { VolumeSerialNumber = volume, Directory = folder.Substring(root.Length) };
                // A valid location is prepared in place, and DeviceId is filled in.
                preparer.Prepare(location);
                Assert.False(string.IsNullOrEmpty(location.DeviceId));
            }
            finally
            {
                // Removes the folder recursively even when an assertion failed.
                Directory.Delete(folder, true);
            }
        }
    }
}
