/*
 * Represents one node in a tree of mail items. It points to its item by an ExchangeItemIdBrief and
 * carries two counts and whether the node can be expanded.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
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
