using System.IO;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.WindowsAgent.Contracts.Data;
using Xunit;

namespace PhysicalBackup.Tests
{
    /// <summary>
    /// The backup settings page's save (051's SaveBackupSettings stores them through the config file).
    /// </summary>
    public class BackupSettingsTests
    {
        [Fact]
        public void ShareSettingsAreKeptAndAFolderStopsWhereTheVolumesAreRead()
        {
            var config = new ConfigFile();
            var share = new BackupSettings { RetentionDays = 9, RetentionTime = "01:00" };
            share.BackupLocationDetails.LocationType = LocationType.NetworkShare;
            share.BackupLocationDetails.Path = @"\\127.0.0.1\backups";
            share.AutoBackupTimes.Add("02:00:00");
            config.UpdateBackupSettings(share);

            var stored = config.GetBackupSettings();
            Assert.Equal(@"\\127.0.0.1\backups", stored.BackupLocationDetails.Path);
            Assert.Equal(9, stored.RetentionDays);
            Assert.Equal("23:00", stored.RetentionTime); // the retention time stays the stored one
            Assert.Equal(new[] { "02:00:00" }, stored.AutoBackupTimes);

            // A folder is placed on its volume (WMI's logical disks), which this machine does not list.
            var folder = new BackupSettings();
            folder.BackupLocationDetails.LocationType = LocationType.Local;
            folder.BackupLocationDetails.Path = "/srv/backups";
            Assert.Throws<DriveNotFoundException>(() => config.UpdateBackupSettings(folder));
            Assert.Same(stored, config.GetBackupSettings());
        }

        [Fact]
        public void SettingsLoadedAgainAfterAnUpdateReplaceIt()
        {
            var provider = ConfigProvider.GetInstance();
            provider.UpdateSettings(new ConfigFile(), false);
            string saved = provider.SaveSettings();
            provider.LoadSettings(saved);
            int days = provider.GetCurrentConfig().GetBackupSettings().RetentionDays;

            var changed = provider.GetCurrentConfig();
            changed.GetBackupSettings().RetentionDays = days + 1;
            provider.UpdateSettings(changed, false);
            provider.LoadSettings(saved);

            Assert.Equal(days, provider.GetCurrentConfig().GetBackupSettings().RetentionDays);
        }
    }
}
