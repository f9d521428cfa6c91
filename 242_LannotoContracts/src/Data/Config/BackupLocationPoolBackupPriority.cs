/*
 * Record linking a backup location pool id to an optional priority; null means no priority was
 * given, which is not the same as zero.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class BackupLocationPoolBackupPriority
    {
        [DataMember]
        public string BackupLocationPoolId { get; set; }
        [DataMember]
        public int? BackupPriority { get; set; }
    }
}
