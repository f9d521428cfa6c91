/*
 * Serializable request listing the mail item ids picked for extraction; the list has no default
 * value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ExchangeExtractBrief
    {
        [DataMember]
        public List<ExchangeItemIdBrief> ExtractionCandidates { get; set; }
    }
}
