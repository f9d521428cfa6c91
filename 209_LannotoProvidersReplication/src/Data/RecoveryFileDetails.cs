/*
 * Plain mutable holder that pairs a backup file with its replication file, along with their
 * mapping file ids, a recovery file type and a sorted list of change ranges.
 */
using System.Collections.Generic;

namespace Lannoto.Providers.Replication.Data
{
    internal class RecoveryFileDetails
    {
        public string BackupFilePath { get; set; }
        public string ReplicationFilePath { get; set; }
        public int BackupMappingFileId { get; set; }
        public int ReplicationMappingFileId { get; set; }
        public RecoveryFileType RecoveryFileType { get; set; }
        public SortedList<long, long> ChangeRanges { get; set; }
    }
}
