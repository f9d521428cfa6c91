/*
 * Extends BackupLocationStatusBrief with that location's replication target hosts and reuses the
 * base class's serialized members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ReplicationBackupLocationStatusBrief : BackupLocationStatusBrief
    {
		[DataMember]
        public List<ReplicationHost> ReplicationTargetHosts { get; set; }

        /// <summary>
        /// Sets nothing, so ReplicationTargetHosts stays null until it is assigned.
        /// </summary>
        public ReplicationBackupLocationStatusBrief()
        {

        }
    }
}
