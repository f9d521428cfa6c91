/*
 * Per-disk figures for one run: sizes and byte counts as 64-bit values, flags for full file and
 * full scan, a duration and a metadata string, all serialized as data contract members.
 */
using System.Runtime.Serialization;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    [DataContract]
    public class DiskResult
    {
        /// <summary>
        /// BackupResultsOperations.GetLatestVersion matches this together with DiskMetadata to
        /// decide whether the newest backup holds a given disk.
        /// </summary>
        [DataMember]
        public string DiskIdentifier;
        [DataMember]
        public long UsedSize;
        [DataMember]
        public long OriginalSize;
        [DataMember]
        public long ChangedBytes;
        [DataMember]
        public long TransferredBytes;
        [DataMember]
        public bool FullFileAvailable;
        [DataMember]
        public bool FullScanPerformed;
        [DataMember]
        public int Duration;
        [DataMember]
        public string DiskMetadata;
    }
}
