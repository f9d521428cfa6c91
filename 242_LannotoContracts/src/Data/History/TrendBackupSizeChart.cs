/*
 * Backup size trend row: a date and the total backup size for it.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public class TrendBackupSizeChart : BaseChart
    {
        [DataMember]
        public DateTime Date { get; set; }
        [DataMember]
        public long TotalBackupSize { get; set; }
    }
}
