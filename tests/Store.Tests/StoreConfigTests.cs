using System;
using System.IO;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Services.Server.Config;
using Lannoto.Store.Services.Server.Settings;
using Xunit;

namespace Store.Tests
{
    /// <summary>The store server's backup location config, as StoreAdminService drives ConfigManager.</summary>
    public class StoreConfigTests
    {
        [Fact]
        public void PoolReadBackFromTheConfigDatabaseIsADriveRotationPool()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "storeconfig-" + Guid.NewGuid().ToString("N"))).FullName;
            var settings = new ServiceSettings { ConfigFolder = folder };
            var pool = new BackupLocationPool { Id = Guid.NewGuid(), Name = "rotation" };
            pool.PoolMembers = new BackupLocation[0];

            var writer = new ConfigManager(settings);
            writer.Initialise();
            try { writer.UpsertBackupLocation(pool); } finally { writer.Release(); }

            var reader = new ConfigManager(settings);
            reader.Initialise();
            try
            {
                var loaded = Assert.IsType<BackupLocationPool>(reader.GetBackupLocation(pool.Id));
                Assert.Equal(BackupLocationType.DriveRotation, loaded.BackupLocationType);
                // Upserting the loaded pool again, as an admin edit does, goes through the pool's branch.
                reader.UpsertBackupLocation(loaded);
            }
            finally
            {
                reader.Release();
                Directory.Delete(folder, true);
            }
        }
    }
}
