/*
 * Data-contract description of a cluster: its connection address, ports, SSO address, type and
 * credentials, plus the HostBrief entries that belong to it.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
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
        /// Each HostBrief here has its own Cluster property, which is a separate object unless the
        /// caller sets it to this cluster.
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

        /// <summary>
        /// Only Hosts is pre-created; ClusterPorts and every string stay null until assigned.
        /// </summary>
        public HostClusterBrief()
        {
            Hosts = new List<HostBrief>();
        }
    }
}
