/*
 * Describes a cluster like ClusterBrief, but splits its login into a credential id plus domain,
 * username and password, matching the credential members of BackupLocationBrief.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.Vmb.SharedContracts.Data.HostManagement;

    [DataContract]
    public class ClusterDei
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public string ClusterAddress { get; set; }

        [DataMember]
        public ClusterType ClusterType { get; set; }

        /// <summary>
        /// CredentialId sits beside the inline login fields; this type does not decide which of
        /// them the receiver uses.
        /// </summary>
        [DataMember]
        public string CredentialId { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public List<int> ClusterPorts { get; set; }
    }
}
