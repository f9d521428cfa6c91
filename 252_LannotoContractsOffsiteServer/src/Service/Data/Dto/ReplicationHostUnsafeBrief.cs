/*
 * Shared host fields plus a Credential and a ClusterUnsafeBrief, so this shape carries credentials
 * on the wire.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReplicationHostUnsafeBrief : ReplicationHostBaseBrief
    {
        [DataMember]
        public Credential Credential { get; set; }

        [DataMember]
        public ClusterUnsafeBrief Cluster { get; set; }
    }
}
