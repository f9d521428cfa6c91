/*
 * One page of OneNote items, together with the ContinuationToken to send to get the next page.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.OneNote
{
    [DataContract]
    public class OneNotePaginationBrief
    {
        [DataMember]
        public List<OneNoteMetadataBrief> Items { get; set; }

        [DataMember]
        public string ContinuationToken { get; set; }
    }
}
