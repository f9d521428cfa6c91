/*
 * Records a skipped file: its id, path, volume serial number, reason, latest backup version and
 * whether it is ignored.
 */
using System;

namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
    public class SkippedFileInfo
    {
        public bool Ignored { get; set; }
        public SkippedFileReason Reason { get; set; }
        public string Id { get; set; }
        public string Path { get; set; }
        public string VolumeSerialNumber { get; set; }
        public DateTime LatestBackupVersion { get; set; }
    }
}
