/*
 * Describes a cluster with its address, ports, SSO address and credentials. Its Hosts list holds
 * HostBrief objects, and each of those in turn carries a Cluster of this type.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class HostClusterBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public List<int> ClusterPorts { get; set; }

        [DataMember]
        public string ClusterAddress { get; set; }

        [DataMember]
        public string SsoAddress { get; set; }

        [DataMember]
        public List<HostBrief> Hosts { get; set; }

        [DataMember]
        public int ClusterType { get; set; }

        [DataMember]
        public string CredentialsId { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        public HostClusterBrief()
        {
            // Hosts starts empty rather than null, so callers can add to it at once. Because it
            // starts empty, building a HostBrief, which creates one of these, stops after a single
            // level.
            Hosts = new List<HostBrief>();
        }
    }
}
