/*
 * Storage used at one location for one month, given as separate month and year numbers, with
 * actual and original sizes and the location type.
 */
using Lannoto.WindowsAgent.Contracts;
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    public class PhysicalServerStorageStatisticBrief
    {
        public Guid LocationId { get; set; }
        public string LocationDescription { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
        public long ActualSize { get; set; }
        public long OriginalSize { get; set; }
        public BackupLocationTypeBrief LocationType { get; set; }
    }
}
