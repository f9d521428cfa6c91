/*
 * Holds one page of mail message metadata plus the continuation token that goes with that page.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailMessagePaginationBrief
    {
        [DataMember]
        public List<MailMetadataBrief> MailMessages { get; set; }



        [DataMember]
        public string ContinuationToken { get; set; }
    }
}
