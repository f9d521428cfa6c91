/*
 * Holds backup configuration (automatic backup times, retention rules, encryption key, backup
 * location and AosSettings), fills in defaults on construction, and compares its encryption key
 * with that of another settings object.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class BackupSettings
    {
        /// <summary>
        /// Defaults turn on automatic backups and retention, keeping 5 days with a retention time
        /// of "23:00". The list and nested settings start non-null, so callers can fill them in
        /// directly.
        /// </summary>
        public BackupSettings()
        {
            AutoBackups = true;
            RetentionPolicy = true;
            EncryptionKey = (LannotoEncryptedString)"";
            RetentionTime = "23:00";
            RetentionDays = 5;
            AutoBackupTimes = new List<string>();
            AosSettings = new AosSettings();
            BackupLocationDetails = new LocationDetails();
        }

        public bool AutoBackups { get; set; }
        
        public bool RetentionPolicy { get; set; }

        public bool EncryptPrimaryBackups { get; set; }

        public int RetentionDays { get; set; }

        public string RetentionTime { get; set; }

        public LannotoEncryptedString EncryptionKey { get; set; }

        public LocationDetails BackupLocationDetails { get; set; }

        public AosSettings AosSettings { get; set; }

        public List<string> AutoBackupTimes { get; set; }

        /// <summary>
        /// A key present on only one side counts as changed, and no key on either side counts as
        /// unchanged.
        /// </summary>
        public bool IsEncryptionKeyChanged(BackupSettings newBackupSettings)
        {
            if (newBackupSettings.EncryptionKey != null && EncryptionKey == null)
            {
                return true;
            }

            if (newBackupSettings.EncryptionKey == null && EncryptionKey != null)
            {
                return true;
            }

            if (newBackupSettings.EncryptionKey == null && EncryptionKey == null)
            {
                return false;
            }

            // Both keys are non-null here, so IsSame is never called on a null key.
            if (!newBackupSettings.EncryptionKey.IsSame(EncryptionKey))
            {
                return true;
            }

            return false;
        }
    }
}
