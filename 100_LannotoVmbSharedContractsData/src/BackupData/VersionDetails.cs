/*
 * Describes one restorable backup version: its timestamps and time zone, format, consistency and
 * CDP type, and the per-disk restore details; RenderTo copies each of these into a property map
 * under its own name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.Data.Cdp;

namespace Lannoto.Vmb.SharedContracts.Data.BackupData
{
    [DataContract]
    public class VersionDetails : IRenderableAsProperties
    {
        /// <summary>
        /// Starts with an empty disk list and Unknown types; the data contract serializer skips
        /// constructors, so a deserialized instance gets these values only from the data it reads.
        /// </summary>
        public VersionDetails()
        {
            VersionRestoreDiskDetails = new List<VersionRestoreDiskDetails>();
            ConsistencyType = BackupHistoryConsistencyType.Unknown;
            CdpBackupHistoryType = CdpBackupHistoryType.Unknown;
        }

        [DataMember]
        public DateTime Version { get; set; }

        [DataMember]
        public DateTime OperationTimestamp { get; set; }

        [DataMember]
        public int TimezoneOffset { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }

        [DataMember]
        public BackupVersionFormat VersionFormat { get; set; }

        [DataMember]
        public List<VersionRestoreDiskDetails> VersionRestoreDiskDetails { get; set; }

        [DataMember]
        public BackupHistoryConsistencyType ConsistencyType { get; set; }

        [DataMember]
        public CdpBackupHistoryType CdpBackupHistoryType { get; set; }

        /// <summary>
        /// Stores the disk list by reference, so changes made to it after rendering show in the
        /// map.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["Version"] = this.Version;
            props["OperationTimestamp"] = this.OperationTimestamp;
            props["TimezoneOffset"] = this.TimezoneOffset;
            props["TimezoneId"] = this.TimezoneId;
            props["VersionFormat"] = this.VersionFormat;
            props["VersionRestoreDiskDetails"] = this.VersionRestoreDiskDetails;
            props["ConsistencyType"] = this.ConsistencyType;
            props["CdpBackupHistoryType"] = this.CdpBackupHistoryType;
        }
    }
}
