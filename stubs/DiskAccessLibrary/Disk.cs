// Stands in for DiskAccessLibrary.dll: a disk read and written in whole sectors.
using System;

namespace DiskAccessLibrary
{
    public abstract class Disk
    {
        /// <summary>
        /// Reads sectorCount sectors from sectorIndex on; the result holds
        /// sectorCount * BytesPerSector bytes.
        /// </summary>
        public abstract byte[] ReadSectors(long sectorIndex, int sectorCount);

        /// <summary>
        /// Writes data (a whole number of sectors) from sectorIndex on.
        /// </summary>
        public abstract void WriteSectors(long sectorIndex, byte[] data);

        public abstract int BytesPerSector { get; }

        public abstract long Size { get; }

        public long TotalSectors
        {
            get { return Size / BytesPerSector; }
        }

        /// <summary>
        /// Throws when the sectors asked for do not all lie on the disk.
        /// </summary>
        public void CheckBoundaries(long sectorIndex, int sectorCount)
        {
            if (sectorIndex < 0 || sectorCount < 0 || sectorIndex + sectorCount > TotalSectors)
            {
                throw new ArgumentOutOfRangeException(nameof(sectorIndex), "Attempted to access data outside of disk");
            }
        }
    }
}
