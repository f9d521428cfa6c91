/*
 * Compression chart row. It adds a VmCompression value and byte counts for original and compressed
 * backup data, total storage, total backup size, free disk space and total original data.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public class CompressionChart : BaseChart
    {
        [DataMember]
        public VmCompression VmCompression { get; set; }
        [DataMember]
        public long OriginalBackupDataBytes { get; set; }
        [DataMember]
        public long CompressedBackupDataBytes { get; set; }
        [DataMember]
        public long TotalBackupStorageBytes { get; set; }
        [DataMember]
        public long TotalBackupSize { get; set; }
        [DataMember]
        public long FreeDiskSpaceBytes { get; set; }
        [DataMember]
        public long TotalOriginalBackupDataBytes { get; set; }
    }
}
