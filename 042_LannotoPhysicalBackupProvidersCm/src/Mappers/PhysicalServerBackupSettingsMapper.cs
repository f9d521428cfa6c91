/*
 * Converts whole backup configurations between the cloud PhysicalServerBackupSettings shape and
 * the local BackupSettings. It hands the backup location to PhysicalServerBackupLocationMapper and
 * the schedule list to the two time-list helpers at the end. The inbound conversion is a merge
 * rather than a plain copy: the stored settings supply the encryption key and, in some cases,
 * AosLocationDetails and network credentials. The outbound conversion sends no encryption key, no
 * offsite username or password and no backup-location credentials. Those are the same values the
 * inbound merge can take from currentSettings.
 */
using System;
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerBackupSettingsMapper
    {
        /// <summary>
        /// Convert from Cloud PhysicalServerBackupSettings class to BackupSettings class
        /// </summary>
        /// <param name="physicalServerBackupSettings">Cloud PhysicalServerBackupSettings class</param>
        /// <param name="currentSettings">Current settings, used for values the cloud settings do not carry</param>
        /// <returns>BackupSettings class</returns>
        public static BackupSettings ToBackupSettings(this PhysicalServerBackupSettings physicalServerBackupSettings, BackupSettings currentSettings)
        {
            if (physicalServerBackupSettings == null)
            {
                return null;
            }

            var backupSettings = new BackupSettings
            {
                EncryptionKey = currentSettings.EncryptionKey,
                AutoBackups = physicalServerBackupSettings.EnableSchedules,
                RetentionPolicy = physicalServerBackupSettings.EnableRetention,
                RetentionDays = physicalServerBackupSettings.PrimaryRetentionDays,
                EncryptPrimaryBackups = physicalServerBackupSettings.EncryptBackups,
                AutoBackupTimes = physicalServerBackupSettings.Schedules.ToAutoBackupTimes(),
                BackupLocationDetails = physicalServerBackupSettings.BackupLocation.ToLocationDetails()
            };

            // With offsite copies off and primary encryption off, no key is needed, so it becomes
            // an empty string. If either flag is on, the stored key survives.
            if (!physicalServerBackupSettings.OffsiteCopiesEnabled && !physicalServerBackupSettings.EncryptBackups)
            {
                backupSettings.EncryptionKey = string.Empty;
            }

            // The AosLocationDetails password is blanked when offsite copies are off. This runs
            // before the OffsiteSettings block, so a non-null OffsiteSettings still writes a
            // password back below.
            if (!physicalServerBackupSettings.OffsiteCopiesEnabled)
            {
                backupSettings.AosSettings.AosLocationDetails.Password = string.Empty;
            }

            backupSettings.AosSettings.AosEnabled = physicalServerBackupSettings.OffsiteCopiesEnabled;
            backupSettings.AosSettings.AosRetention = physicalServerBackupSettings.OffsiteRetentionEnabled;
            backupSettings.AosSettings.RetentionDays = physicalServerBackupSettings.OffsiteRetentionDays;

            // Address and ports come from the cloud only when it sends OffsiteSettings. Otherwise
            // AosLocationDetails keeps the values it had on the new BackupSettings.
            if (physicalServerBackupSettings.OffsiteSettings != null)
            {
                backupSettings.AosSettings.AosLocationDetails.ControlPort = physicalServerBackupSettings.OffsiteSettings.ControlPort;
                backupSettings.AosSettings.AosLocationDetails.TransmitPort = physicalServerBackupSettings.OffsiteSettings.TransmitPort;
                backupSettings.AosSettings.AosLocationDetails.ServerAddress = physicalServerBackupSettings.OffsiteSettings.ServerAddress;
                // A null or empty cloud username makes the stored username and password carry
                // over. A non-empty username replaces both, even if the cloud password is empty.
                if (!string.IsNullOrEmpty(physicalServerBackupSettings.OffsiteSettings.Username))
                {
                    backupSettings.AosSettings.AosLocationDetails.Username = physicalServerBackupSettings.OffsiteSettings.Username;
                    backupSettings.AosSettings.AosLocationDetails.Password = physicalServerBackupSettings.OffsiteSettings.Password;
                }
                else
                {
                    backupSettings.AosSettings.AosLocationDetails.Username = currentSettings.AosSettings.AosLocationDetails.Username;
                    backupSettings.AosSettings.AosLocationDetails.Password = currentSettings.AosSettings.AosLocationDetails.Password;
                }
            }

            // For a network location whose incoming username is null and whose password IsNull
            // accepts, the stored network credentials are reused. Any other location type, or a
            // location that arrived with a username, keeps the cloud values.
            if (backupSettings.BackupLocationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.Network &&
                backupSettings.BackupLocationDetails.NetworkCredentials.Username == null &&
                backupSettings.BackupLocationDetails.NetworkCredentials.Password.IsNull()) 
            {
                backupSettings.BackupLocationDetails.NetworkCredentials = currentSettings.BackupLocationDetails.NetworkCredentials;
            }

            return backupSettings;
        }

        /// <summary>
        /// Convert from BackupSettings class to Cloud PhysicalServerBackupSettings class 
        /// </summary>
        /// <param name="backupSettings">BackupSettings class</param>
        /// <returns>Cloud PhysicalServerBackupSettings class</returns>
        public static PhysicalServerBackupSettings ToPhysicalServerBackupSettings(this BackupSettings backupSettings)
        {
            if (backupSettings == null)
            {
                return null;
            }

            // OffsiteSettings is always created but holds only the address and the two ports; no
            // username or password is sent.
            return new PhysicalServerBackupSettings
            {
                EnableSchedules = backupSettings.AutoBackups,
                EnableRetention = backupSettings.RetentionPolicy,
                PrimaryRetentionDays = backupSettings.RetentionDays,
                EncryptBackups = backupSettings.EncryptPrimaryBackups,
                Schedules = backupSettings.AutoBackupTimes.ToTimeSpanList(),
                BackupLocation = backupSettings.BackupLocationDetails.ToPhysicalServerBackupLocation(),
                OffsiteCopiesEnabled = backupSettings.AosSettings.AosEnabled,
                OffsiteRetentionDays = backupSettings.AosSettings.RetentionDays,
                OffsiteRetentionEnabled = backupSettings.AosSettings.AosRetention,
                OffsiteSettings = new PhysicalServerOffsiteSettings()
                {
                    ServerAddress = backupSettings.AosSettings.AosLocationDetails.ServerAddress,
                    ControlPort = backupSettings.AosSettings.AosLocationDetails.ControlPort,
                    TransmitPort = backupSettings.AosSettings.AosLocationDetails.TransmitPort
                },
            };
        }

        /// <summary>
        /// Converts List&lt;TimeSpan&gt; to List&lt;string&gt; using HH:mm format
        /// </summary>
        /// <param name="timeSpanList">Input list of TimeSpan elements</param>
        /// <returns>List&lt;string&gt; of TimeSpan in HH:mm format</returns>
        public static List<string> ToAutoBackupTimes(this List<TimeSpan> timeSpanList)
        {
            if (timeSpanList == null)
            {
                return null;
            }

            var autoBackupTimes = new List<string>();
            foreach (var timeSpan in timeSpanList)
            {
                // Hours and Minutes are written without zero padding, and Days are dropped. For
                // example, 9 h 5 min gives "9:5", and 1 day 2 h 30 min gives "2:30".
                // TimeSpan.TryParse in ToTimeSpanList reads "9:5" back as 09:05.
                autoBackupTimes.Add(string.Format("{0}:{1}", timeSpan.Hours, timeSpan.Minutes));
            }

            return autoBackupTimes;
        }

        /// <summary>
        /// Converts List&lt;string&gt; to List&lt;TimeSpan&gt; using HH:mm format
        /// </summary>
        /// <param name="autoBackupTimes">Input list of strings elements</param>
        /// <returns>List&lt;TimeSpan&gt; of HH:mm format</returns>
        public static List<TimeSpan> ToTimeSpanList(this List<string> autoBackupTimes)
        {
            if (autoBackupTimes == null)
            {
                return null;
            }
            var timeSpanList = new List<TimeSpan>();
            foreach (var autoBackupTime in autoBackupTimes)
            {
                // Null entries and strings TimeSpan.TryParse rejects are skipped without error, so
                // ["02:30", "x", null] yields a single element. A non-null input always gives a
                // non-null list.
                if (autoBackupTime != null && TimeSpan.TryParse(autoBackupTime, out var result))
                {
                    timeSpanList.Add(result);
                }
            }

            return timeSpanList;
        }
    }
}
