/*
 * Carries the backup configuration shared by both derived briefs: target location, automatic
 * schedule, local and offsite retention, offsite server and primary-backup encryption.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation;
using System;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration
{
    public class BackupSettingsBaseBrief
    {
        public BackupSettingsBaseBrief()
        {
            // Only Location is created here, so a new instance never starts with it null;
            // AutoBackupTimes and OffsiteServerSettings stay null until assigned.
            Location = new LocationBrief();
        }

        public LocationBrief Location { get; set; }

        public bool AutoBackups { get; set; }

        public List<TimeSpan> AutoBackupTimes { get; set; }

        public int RetentionDays { get; set; }

        public bool RetentionPolicy { get; set; }

        public bool OffsiteCopiesEnabled { get; set; }

        public bool OffsiteRetentionPolicy { get; set; }

        public int OffsiteRetentionDays { get; set; }

        public OffsiteServerSettingsBrief OffsiteServerSettings { get; set; }

        public bool EncryptPrimaryBackups { get; set; }
    }
}
