/*
 * Describes a cluster as a serializable data contract: its identity, address, ports, SSO address,
 * credentials and the HostBrief entries it contains.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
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
        /// <summary>
        /// This list is not initialised, so it is null until assigned. Each HostBrief in it may in
        /// turn hold a Cluster of its own.
        /// </summary>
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
    }
}
