/*
 * Serializable node of a mailbox folder tree: a display name, its item id, two counts and whether
 * it can be expanded; child nodes are not held here.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ExchangeTreeNodeBrief
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ExchangeItemIdBrief ItemId { get; set; }

        [DataMember]
        public int Count { get; set; }

        [DataMember]
        public int SubCount { get; set; }

        [DataMember]
        public bool Expandable { get; set; }
    }
}
