/*
 * Serializable identity of a mail tree item: its id, the id of its parent, and a type string.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ExchangeItemIdBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ParentId { get; set; }

        [DataMember]
        public string Types { get; set; }
    }
}
