/*
 * Holds one page of OneDrive item metadata plus the continuation token that goes with that page.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class OneDrivePaginationBrief
    {
        [DataMember]
        public List<OneDriveMetadataBrief> Items { get; set; }




        [DataMember]
        public string ContinuationToken { get; set; }
    }
}
