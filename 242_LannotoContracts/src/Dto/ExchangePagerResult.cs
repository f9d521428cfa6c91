/*
 * Serializable page of mail previews with the same paging fields as FileLevelRestorePagerResult
 * but no total count; LastPage is nullable, so it stays null unless set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ExchangePagerResult
    {
        [DataMember]
        public int? LastPage { get; set; }

        [DataMember]
        public int StartItemNumber { get; set; }

        [DataMember]
        public int EndItemNumber { get; set; }

        [DataMember]
        public PagerStatus PagerStatus { get; set; }

        [DataMember]
        public IEnumerable<ExchangeEmailPreviewBrief> Emails { get; set; }
    }
}
