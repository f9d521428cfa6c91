/*
 * Holds per-node view flags for opened, disabled, selected and hidden context menu, each false
 * unless set. Node.State carries it.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class StructureNodeState
    {
        [DataMember]
        public bool Opened { get; set; }
        [DataMember]
        public bool Disabled { get; set; }
        [DataMember]
        public bool Selected { get; set; }
        [DataMember]
        public bool HideContextMenu { get; set; }
    }
}
