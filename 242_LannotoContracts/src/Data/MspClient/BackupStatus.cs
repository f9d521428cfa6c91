/*
 * Sums up backup state across VMs, serialized by name; members number 0 to 7 in declared order.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    [DataContract]
    public enum BackupStatus
    {
        [EnumMember]
        LastBackupForAllVmsOk,
        [EnumMember]
        StaleBackupOfMoreThan48Hours,
        [EnumMember]
        OneOrMoreBackupErrors,
        [EnumMember]
        OneOrMoreBackupWarnings,
        [EnumMember]
        StaleCopyNeverTaken,
        [EnumMember]
        BackupInProgress,
        [EnumMember]
        BackupPending,
        /// <summary>
        /// Unknown is 7, so a value never set reads as zero, LastBackupForAllVmsOk.
        /// </summary>
        [EnumMember]
        Unknown
    }
}
