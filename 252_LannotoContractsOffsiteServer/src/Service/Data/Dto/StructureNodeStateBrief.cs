/*
 * Three display flags for a tree node, opened, disabled and selected, held in TreeNodeBrief.State.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class StructureNodeStateBrief
    {
        [DataMember(Name = "opened")]
        public bool Opened { get; set; }

        [DataMember(Name = "disabled")]
        public bool Disabled { get; set; }

        [DataMember(Name = "selected")]
        public bool Selected { get; set; }
    }
}
