/*
 * Deduplication chart row holding a nullable mode flag and the original and treated counts used
 * for the ratio.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public class DeduplicationRatioChart : BaseChart
    {
        [DataMember]
        public bool? DeduplicationMode { get; set; }
        [DataMember]
        public long Original { get; set; }
        [DataMember]
        public long Treated { get; set; }
    }
}
