/*
 * Maps a position on the disk to the area with the greatest start not above it. It serves the
 * bytes as zeros for excluded volumes, from the area's snapshot stream at the offset inside the
 * area, or from the disk at the absolute position. Reads on either source are widened to sector
 * boundaries through a temporary buffer. Disposing closes the disk and all area streams and clears
 * InternalStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;

namespace Lannoto.WindowsAgent.Providers.DiskContents
{
    /// <summary>
    /// A read-only view of a whole disk: volume areas read from their snapshot streams, excluded
    /// volumes read as zeros and every other area read raw from the disk, in whole sectors.
    /// </summary>
    internal class DiskStream : Stream
    {
        private readonly Stream disk;
        private readonly int sectorSize;
        private readonly SortedList<long, DiskAreaDetails> areas;
        private readonly List<string> excludedVolumes;
        private readonly long length;
        private long position;

        public DiskStream(Stream disk, int sectorSize, SortedList<long, DiskAreaDetails> areas, List<string> excludedVolumes)
        {
            this.disk = disk;
            this.sectorSize = sectorSize;
            this.areas = areas;
            this.excludedVolumes = excludedVolumes;
            // Length is the largest area end, e.g. areas at 0 (1 MiB) and 1 MiB (499 MiB) give 500
            // MiB; with no areas the stream is empty.
            length = areas.Count == 0 ? 0 : areas.Max(a => a.Key + a.Value.Length);
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => length;

        public override long Position
        {
            get => position;
            // A position at or past Length makes Read return 0.
            set => position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (count > 0 && position < length)
            {
                // Before the first area the result is the default pair with a null Value; that
                // chunk then runs to Length and is read raw from the disk.
                var area = areas.LastOrDefault(a => a.Key <= position);
                long areaEnd = area.Value == null ? length : area.Key + area.Value.Length;
                // The chunk never crosses the end of its area, so the next turn picks the
                // following area; 100 bytes before an area end with count 4096, the first chunk is
                // 100 bytes.
                int chunk = (int)Math.Min(count, areaEnd - position);

                // Raw areas are never zero-filled, even if a volume name in the excluded list were
                // to match.
                if (area.Value != null && !area.Value.Raw && excludedVolumes.Contains(area.Value.VolumeName))
                {
                    Array.Clear(buffer, offset, chunk);
                }
                else if (area.Value?.InternalStream != null)
                {
                    // Snapshot streams start at the volume's first byte, so the offset is relative
                    // to the area's key.
                    ReadAligned(area.Value.InternalStream, position - area.Key, buffer, offset, chunk);
                }
                else
                {
                    ReadAligned(disk, position, buffer, offset, chunk);
                }

                position += chunk;
                offset += chunk;
                count -= chunk;
                total += chunk;
            }
            return total;
        }

        private void ReadAligned(Stream source, long at, byte[] buffer, int offset, int count)
        {
            // With 512-byte sectors, at 1000 and count 100 give start 512 and end 1536, a
            // 1024-byte read copied out from offset 488.
            long start = at - at % sectorSize;
            long end = (at + count + sectorSize - 1) / sectorSize * sectorSize;
            var aligned = new byte[end - start];
            source.Position = start;
            int read = 0;
            while (read < aligned.Length)
            {
                int n = source.Read(aligned, read, aligned.Length - read);
                // A short read ends the loop and leaves the rest of the aligned buffer zero.
                if (n == 0)
                {
                    break;
                }
                read += n;
            }
            Buffer.BlockCopy(aligned, (int)(at - start), buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // No bounds are checked; positions outside 0 to Length are kept as given.
            position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? position + offset : length + offset;
            return position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException("A disk view is read-only.");

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("A disk view is read-only.");

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                disk.Dispose();
                foreach (var area in areas.Values.Where(a => a.InternalStream != null))
                {
                    area.InternalStream.Dispose();
                    // Clearing the reference lets GetGlobalStream open the snapshot again for a
                    // later stream on the same layout.
                    area.InternalStream = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
