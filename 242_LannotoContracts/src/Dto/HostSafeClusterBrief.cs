/*
 * Cluster description with the addresses, ports, type and credentials id of HostClusterBrief, but
 * without Hosts, Username or Password.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class HostSafeClusterBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string ClusterName { get; set; }
        /// <summary>
        /// No constructor initializes this list, so it is null until assigned or deserialized.
        /// </summary>
        [DataMember]
        public List<int> ClusterPorts { get; set; }
        [DataMember]
        public string ClusterAddress { get; set; }
        [DataMember]
        public string SsoAddress { get; set; }
        [DataMember]
        public int ClusterType { get; set; }
        [DataMember]
        public string CredentialsId { get; set; }
        [DataMember]
        public string Domain { get; set; }
    }
}
