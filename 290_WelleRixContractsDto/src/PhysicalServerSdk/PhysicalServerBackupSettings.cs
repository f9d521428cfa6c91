/*
 * Holds a physical server's backup configuration as a data contract. It covers where backups go,
 * when scheduled runs happen, how long primary and offsite copies are kept, and whether backups
 * are encrypted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerBackupSettings
    {
        [DataMember] 
        public PhysicalServerBackupLocation BackupLocation { get; set; }

        // Backup Schedules
        [DataMember] 
        public bool EnableSchedules { get; set; }
        
        /// <summary>
        /// Each TimeSpan is one schedule entry. The list is separate from EnableSchedules, and it
        /// can be null when it is not sent.
        /// </summary>
        [DataMember] 
        public List<TimeSpan> Schedules { get; set; }

        // Retention Policy
        [DataMember] 
        public bool EnableRetention { get; set; }
        
        [DataMember] 
        public int PrimaryRetentionDays { get; set; }

        // Encryption
        [DataMember] 
        public bool EncryptBackups { get; set; }

        // Offsite
        [DataMember] 
        public bool OffsiteCopiesEnabled { get; set; }
        
        [DataMember] 
        public bool OffsiteRetentionEnabled { get; set; }
        
        [DataMember] 
        public int OffsiteRetentionDays { get; set; }
        
        [DataMember] 
        public PhysicalServerOffsiteSettings OffsiteSettings { get; set; }
    }
}
