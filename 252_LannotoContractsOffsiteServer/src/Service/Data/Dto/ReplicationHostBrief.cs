/*
 * Shared host fields plus a ClusterBrief, with no Credential member.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReplicationHostBrief : ReplicationHostBaseBrief
    {
        [DataMember]
        public ClusterBrief Cluster { get; set; }
    }
}
