/*
 * Pie chart data: total backup size plus nullable free and total drive space.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public class BackupSizePieChart : BaseChart
    {
        [DataMember]
        public long TotalBackupSize { get; set; }
        [DataMember]
        public long? FreeDriveSpace { get; set; }
        [DataMember]
        public long? TotalDriveSpace { get; set; }
    }
}
