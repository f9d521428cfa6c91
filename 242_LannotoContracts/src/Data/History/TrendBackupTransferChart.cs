/*
 * Transfer trend row for one date with three long totals: original, deduplicated and processed
 * size transferred.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public class TrendBackupTransferChart : BaseChart
    {
        [DataMember]
        public DateTime Date { get; set; }
        [DataMember]
        public long OriginalSizeTransferred { get; set; }
        [DataMember]
        public long DeduplicatedSizeTransferred { get; set; }
        [DataMember]
        public long ProcessedSizeTransferred { get; set; }
    }
}
