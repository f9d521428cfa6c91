/*
 * Holds one page of SharePoint object metadata plus the continuation token that goes with that
 * page.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class SharePointObjectsPaginationBrief
    {
        [DataMember]
        public List<SharePointObjectMetadataBrief> Items { get; set; }




        [DataMember]
        public string ContinuationToken { get; set; }
    }
}
