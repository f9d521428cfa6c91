/*
 * Describes a cluster like ClusterBrief, but carries its login as one nested Credential object
 * from the shared config contracts instead of separate strings.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.HostManagement;

    [DataContract]
    public class ClusterUnsafeBrief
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
        /// May be null; nothing here requires a credential.
        /// </summary>
        [DataMember]
        public Credential Credential { get; set; }

        [DataMember]
        public List<int> ClusterPorts { get; set; }
    }
}
