/*
 * Data contracts linking a user account to a replication host and a backup location by their ids,
 * with a flag marking the default link. The derived form adds the host's type, label and address
 * and the full backup location object, so one message carries both the keys and the resolved
 * details.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.Config
{
    [DataContract]
    public class AccountHostLink
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string ReplicatonHostId { get; set; }

        [DataMember]
        public string BackupLocationFk { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }
    }

    [DataContract]
    public class AccountHostLinkEx: AccountHostLink
    {
        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public BackupLocation BackupLocation { get; set; }
    }
}
