/*
 * Groups one physical disk's details with its partitions and its disk areas, the areas sorted by a
 * long key.
 */
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using System.Collections.Generic;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class PhysicalDiskLayout
    {
        public readonly SortedList<long, DiskAreaDetails> DiskAreaDetails;
        public readonly PhysicalDisk PhysicalDiskDetails;
        public List<PartitionDetails> PartitionDetails;

        /// <summary>
        /// The disk may be null. Both collections start empty so callers can add to them straight
        /// away.
        /// </summary>
        public PhysicalDiskLayout(PhysicalDisk diskDrive = null)
        {
            PhysicalDiskDetails = diskDrive;
            PartitionDetails = new List<PartitionDetails>();
            DiskAreaDetails = new SortedList<long, DiskAreaDetails>();
        }
    }
}
