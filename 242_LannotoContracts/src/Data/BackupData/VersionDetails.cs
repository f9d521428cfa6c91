/*
 * Data contract for one backup version of a machine: its timestamp and time zone, format, owner
 * identifiers, per-disk restore details and history classification.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.Data.BackupData
{
    [DataContract]
    public class VersionDetails
    {
        /// <summary>
        /// Sets defaults only when the object is built with new; a data-contract deserializer does
        /// not run this constructor, so a received object can still hold a null disk list.
        /// </summary>
        public VersionDetails()
        {
            VersionRestoreDiskDetails = new List<VersionRestoreDiskDetails>();
            // Both Unknown values are 0, so these two assignments equal the field defaults.
            ConsistencyType = BackupHistoryConsistencyType.Unknown;
            CdpBackupHistoryType = CdpBackupHistoryType.Unknown;
        }

        [DataMember]
        public DateTime Version { get; set; }

        [DataMember]
        public int TimezoneOffset { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }

        [DataMember]
        public BackupVersionFormat VersionFormat { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public Guid RealmId { get; set; }

        [DataMember]
        public RealmSelector RealmSelector { get; set; }

        [DataMember]
        public List<VersionRestoreDiskDetails> VersionRestoreDiskDetails { get; set; }

        [DataMember]
        public BackupHistoryConsistencyType ConsistencyType { get; set; }

        [DataMember]
        public CdpBackupHistoryType CdpBackupHistoryType { get; set; }
    }
}
