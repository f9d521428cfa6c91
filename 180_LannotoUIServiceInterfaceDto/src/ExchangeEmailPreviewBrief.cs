/*
 * Summarizes one email for a list view, with subject, sender, recipient and creation text plus an
 * attachment flag. It links back to the full item through an ExchangeItemIdBrief.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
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
