/*
 * Describes one area of a disk: its volume name, an open stream, its volume ranges, snapshot and
 * volume details, its length and used bytes, and flags for raw areas and VSS support.
 */
using System.Collections.Generic;
using System.IO;

namespace Lannoto.WindowsAgent.Contracts.Data.Hardware
{
    public class DiskAreaDetails
    {
        public string VolumeName;
        public Stream InternalStream;
        public SortedList<long, long> VolumeRanges;
        public ShadowCopyDetails ShadowCopyDetails;
        public VolumeDetails VolumeDetails;

        public long Length;
        public long LastRawAreaStart;
        public long TotalUsedBytes;
        public bool Raw;
        public bool VssSupported;
    }
}
