/*
 * Identifies an item by its own Id and its ParentId, with its types given as a single string.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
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
