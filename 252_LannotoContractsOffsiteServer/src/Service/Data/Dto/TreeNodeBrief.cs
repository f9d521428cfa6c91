/*
 * One node of a flat tree: Parent holds the parent node's id and Children is only a flag, not a
 * list, so the hierarchy is rebuilt by matching Parent to Id.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class TreeNodeBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "parent")]
        public string Parent { get; set; }

        [DataMember(Name = "children")]
        public bool Children { get; set; }

        [DataMember(Name = "text")]
        public string Text { get; set; }

        [DataMember(Name = "originalText")]
        public string OriginalText { get; set; }

        /// <summary>
        /// An int, not an enum, so the node kinds are not constrained by this type.
        /// </summary>
        [DataMember(Name = "nodeType")]
        public int NodeType { get; set; }

        [DataMember(Name = "icon")]
        public string Icon { get; set; }

        [DataMember(Name = "state")]
        public StructureNodeStateBrief State { get; set; }
    }
}
