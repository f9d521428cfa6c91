/*
 * Duration trend row for one date and operation type. It holds int Start and End values next to
 * full Start and End timestamps.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public class TrendBackupDurationChart : BaseChart
    {
        [DataMember]
        public DateTime Date { get; set; }
        [DataMember]
        public int Start { get; set; }
        [DataMember]
        public int End { get; set; }
        [DataMember]
        public DateTime StartTimestamp { get; set; }
        [DataMember]
        public DateTime EndTimestamp { get; set; }
        [DataMember]
        public JobOperationType OperationType { get; set; }
    }
}
