/*
 * Extends the backup location status contract with a list of replication target hosts, which
 * serializes together with the inherited members.
 */
namespace Lannoto.Contracts.Dto
{
    using Lannoto.Contracts.Data.HostManagement;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class ReplicationBackupLocationStatusBrief : BackupLocationStatusBrief
    {
        [DataMember]
        public List<ReplicationHost> ReplicationTargetHosts { get; set; }
    }
}
