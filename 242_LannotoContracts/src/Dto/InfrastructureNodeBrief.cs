/*
 * One node of an infrastructure listing. It links to other nodes through id and parent, and
 * carries display text, an icon, platform and node-type codes, and the cluster, host or virtual
 * machine it refers to. The lower-case names are serialized unchanged because no DataMember sets a
 * Name.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class InfrastructureNodeBrief
    {
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string parent { get; set; }
        [DataMember]
        public string text { get; set; }
        [DataMember]
        public string originalText { get; set; }
        [DataMember]
        public int platform { get; set; }
        [DataMember]
        public int nodeType { get; set; }
        [DataMember]
        public string icon { get; set; }
        [DataMember]
        public string virtualMachineSystemId { get; set; }
        [DataMember]
        public string clusterId { get; set; }
        [DataMember]
        public string hostId { get; set; }
        /// <summary>
        /// Null unless assigned, since no constructor creates it.
        /// </summary>
        [DataMember]
        public InfrastructureNodeStateBrief state { get; set; }

    }
}
