// Stands in for DiscUtils.Vhd.dll: a VHD disk made of a chain of files, child first.
using System;
using System.Collections.Generic;
using System.Linq;
using DiscUtils.Streams;

namespace DiscUtils.Vhd
{
    public sealed class Disk : VirtualDisk
    {
        private readonly List<DiskImageFile> files;
        private readonly Ownership ownership;
        private SparseStream content;

        /// <summary>
        /// files runs from the child to the root parent.
        /// </summary>
        public Disk(IList<DiskImageFile> files, Ownership ownsFiles)
        {
            if (files == null || files.Count == 0)
                throw new ArgumentException("At least one disk image file is needed", nameof(files));
            this.files = files.ToList();
            ownership = ownsFiles;
        }

        /// <summary>
        /// Whether the footer is rewritten when the disk is disposed. This stand-in only reads, so
        /// it never writes a footer either way.
        /// </summary>
        public bool AutoCommitFooter { get; set; } = true;

        public override long Capacity => files[0].Capacity;

        public override Geometry Geometry => files[0].Geometry;

        public override VirtualDiskClass DiskClass => VirtualDiskClass.HardDisk;

        public override SparseStream Content => content ?? (content = new DiskChainStream(files, Ownership.None));

        public override IEnumerable<VirtualDiskLayer> Layers => files;

        public override VirtualDiskTypeInfo DiskTypeInfo => new VirtualDiskTypeInfo { Name = "VHD", Variant = files[0].IsSparse ? "dynamic" : "fixed" };

        public override VirtualDisk CreateDifferencingDisk(DiscFileSystem fileSystem, string path)
        {
            throw new NotSupportedException("Creating VHD files is not part of this stand-in");
        }

        public override VirtualDisk CreateDifferencingDisk(string path)
        {
            throw new NotSupportedException("Creating VHD files is not part of this stand-in");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                content?.Dispose();
                if (ownership == Ownership.Dispose)
                    foreach (var file in files) file.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
