/*
 * Describes a cluster with its address, type, ports, and a username and password carried inline as
 * plain members.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.Vmb.SharedContracts.Data.HostManagement;

    [DataContract]
    public class ClusterBrief
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string ClusterName { get; set; }

        [DataMember]
        public string ClusterAddress { get; set; }

        [DataMember]
        public string ClusterUsername { get; set; }

        [DataMember]
        public string ClusterPassword { get; set;  }

        [DataMember]
        public ClusterType ClusterType { get; set; }

        /// <summary>
        /// A list, so a cluster can carry any number of ports, including none or null.
        /// </summary>
        [DataMember]
        public List<int> ClusterPorts { get; set; }
    }
}
