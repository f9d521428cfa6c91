/*
 * Names a backup location whose immutable retention is at risk, giving the retention days, the
 * bucket and the affected VM ids.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class ImmutableBackupLocationAtRisk
    {
        [DataMember]
        public string BackupLocationId { get; set; }
        [DataMember]
        public int ImmutableRetentionDays { get; set; }
        [DataMember]
        public string BucketName { get; set; }
        [DataMember]
        public List<string> VmIdsAtRisk { get; set; }
    }
}
