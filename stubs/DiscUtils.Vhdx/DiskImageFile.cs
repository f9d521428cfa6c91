// Stands in for DiscUtils.Vhdx.dll: one VHDX image file of a disk chain. No VHDX image is read here.
using System;
using System.IO;
using DiscUtils.Streams;

namespace DiscUtils.Vhdx
{
    public sealed class DiskImageFile : VirtualDiskLayer
    {
        public DiskImageFile(Stream stream, Ownership ownsStream)
        {
            throw new NotSupportedException("VHDX images cannot be read in this build: DiscUtils.Vhdx is a stand-in.");
        }

        public DiskImageFileInfo Information => throw new NotSupportedException();

        public override bool NeedsParent => throw new NotSupportedException();

        // No image is ever opened (the constructor refuses), so nothing below is reached.
        public override long Capacity => throw new NotSupportedException();
        public override Geometry Geometry => throw new NotSupportedException();
        public override bool IsSparse => throw new NotSupportedException();
        public override FileLocator RelativeFileLocator => throw new NotSupportedException();
        public override string[] GetParentLocations() => throw new NotSupportedException();
        public override SparseStream OpenContent(SparseStream parent, Ownership ownsParent) => throw new NotSupportedException();
    }
}
