/*
 * Lists the item identifiers chosen for extraction; the list starts null, not empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    [DataContract]
    public class ExchangeExtractBrief
    {
        [DataMember]
        public List<ExchangeItemIdBrief> ExtractionCandidates { get; set; }
    }
}
