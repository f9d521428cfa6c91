/*
 * Serializable record of one cluster: id, name, address and cluster type, a nested Credential,
 * single sign-on address and certificate settings, and a list of ports.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class Cluster
    {
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string ClusterName { get; set; }
        [DataMember]
        public string ClusterAddress { get; set; }
        [DataMember]
        public ClusterType ClusterType { get; set; }
        [DataMember]
        public Credential Credential { get; set; }
        [DataMember]
        public string ClusterSsoAddress { get; set; }
        [DataMember]
        public string ClusterSsoCertificatePath { get; set; }
        /// <summary>
        /// This certificate key password is a plain string data member, unlike the SecureString
        /// fields of Credential, so data contract serialization writes it like any other string.
        /// </summary>
        [DataMember]
        public string ClusterSsoCertificatePrivateKeyPassword { get; set; }
        [DataMember]
        public bool ClusterSsoUseDefaultCertificate { get; set; }
        [DataMember]
        public List<int> ClusterPorts { get; set; }
    }
}
