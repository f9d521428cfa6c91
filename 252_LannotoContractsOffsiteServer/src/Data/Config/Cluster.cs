/*
 * Data contract for a host cluster: its id, name, address, cluster type, credential and port list.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.Config
{
    [DataContract]
    public class Cluster
    {
        [DataMember]
        public  string ClusterId { get; set; }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public string ClusterAddress { get; set; }

        [DataMember]
        public ClusterType ClusterType { get; set; }

        [DataMember]
        public Credential Credential { get; set; }

        /// <summary>
        /// A list rather than one port; it stays null until set, since no default is assigned.
        /// </summary>
        [DataMember]
        public List<int> ClusterPorts { get; set; }
    }
}
