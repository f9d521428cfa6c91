/*
 * Describes one link from an account to a replication host, with the host's type, label and
 * address and the link's own backup location.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    using Lannoto.Vmb.SharedContracts.Data.Config;

    [DataContract]
    public class AccountHostLinkBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "replicationHostId")]
        public string ReplicationHostId { get; set; }

        [DataMember(Name = "hostType")]
        public HostType HostType { get; set; }

        [DataMember(Name = "hostLabel")]
        public string HostLabel { get; set; }

        [DataMember(Name = "hostAddress")]
        public string HostAddress { get; set; }

        [DataMember(Name = "backupLocation")]
        public BackupLocationBrief BackupLocation { get; set; }

        /// <summary>
        /// This is a plain flag, and nothing here stops more than one link in a list from being
        /// marked as default.
        /// </summary>
        [DataMember(Name = "isDefault")]
        public bool IsDefault { get; set; }
    }
}
