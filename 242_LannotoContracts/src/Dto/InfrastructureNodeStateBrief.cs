/*
 * Three display flags for an InfrastructureNodeBrief, each false unless set.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class InfrastructureNodeStateBrief
    {
        [DataMember]
        public bool opened { get; set; }
        [DataMember]
        public bool disabled { get; set; }
        [DataMember]
        public bool selected { get; set; }
    }
}
