/*
 * Serializable summary row for one mail message in a list, holding its item id of the same type
 * that ExchangeExtractBrief lists as extraction candidates. A second date string, DateSortable,
 * sits beside the display date Created.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ExchangeEmailPreviewBrief
    {
        [DataMember]
        public bool ContainsAttachments { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string From { get; set; }

        [DataMember]
        public string To { get; set; }

        [DataMember]
        public string Created { get; set; }

        [DataMember]
        public string DateSortable { get; set; }

        [DataMember]
        public ExchangeItemIdBrief ExchangeItemIdBrief { get; set; }
    }
}
