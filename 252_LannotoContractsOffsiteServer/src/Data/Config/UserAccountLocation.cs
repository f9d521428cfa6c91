/*
 * Ties a user account to a backup location and a replication backup location by id, with an
 * integer priority.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.Config
{
    [DataContract]
    public class UserAccountLocation
    {
        [DataMember]
        public string UserAccountId { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember]
        public string ReplicationBackupLocationId { get; set; }

        [DataMember]
        public int Priority { get; set; }
    }
}
