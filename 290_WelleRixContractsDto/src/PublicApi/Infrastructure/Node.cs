/*
 * A serializable tree node with a string Id and a Parent id that links it to its parent. Children
 * is only a flag, so a node never holds its child nodes itself.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class Node
    {
        [DataMember]
        public string Id { get; set;}
        [DataMember]
        public string Parent { get; set; }
        [DataMember]
        public bool Children { get; set; }
        [DataMember]
        public string Text { get; set; }
        [DataMember]
        public string OriginalText { get; set; }

        [DataMember]
        public int NodeType { get; set; }
        [DataMember]        
        public string Icon { get; set; }
        [DataMember]
        public StructureNodeState State { get; set; }
        /// <summary>
        /// Serialized under the property name as written, Li_attr, because DataMember gives it no
        /// other name.
        /// </summary>
        [DataMember]
        public StructureNodeLiAttributes Li_attr { get; set; }
    }
}
