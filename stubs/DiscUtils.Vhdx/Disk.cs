// Stands in for DiscUtils.Vhdx.dll: a disk made of a chain of VHDX image files, child first.
using System;
using System.Collections.Generic;
using DiscUtils.Streams;

namespace DiscUtils.Vhdx
{
    public sealed class Disk : VirtualDisk
    {
        public Disk(IList<DiskImageFile> files, Ownership ownsFiles)
        {
            throw new NotSupportedException("VHDX disks cannot be read in this build: DiscUtils.Vhdx is a stand-in.");
        }

        // No disk is ever opened (the constructor refuses), so nothing below is reached.
        public override long Capacity => throw new NotSupportedException();
        public override SparseStream Content => throw new NotSupportedException();
        public override VirtualDiskClass DiskClass => VirtualDiskClass.HardDisk;
        public override VirtualDiskTypeInfo DiskTypeInfo => throw new NotSupportedException();
        public override Geometry Geometry => throw new NotSupportedException();
        public override IEnumerable<VirtualDiskLayer> Layers => throw new NotSupportedException();
        public override VirtualDisk CreateDifferencingDisk(DiscFileSystem fileSystem, string path) => throw new NotSupportedException();
        public override VirtualDisk CreateDifferencingDisk(string path) => throw new NotSupportedException();
    }
}
