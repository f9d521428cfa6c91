using System;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.Providers.Replication.Providers.Target.Delta.VirtualDiskParentLocatorTools
{
    /// <summary>
    /// A virtual disk file with changes staged over it. Writes (AddExtent, Write, SetLength) are
    /// kept in memory and reads see them over the base stream; the file itself changes only at
    /// CommitChanges, which first records the bytes it is about to overwrite, and the original
    /// length, in a delta file. Merging that delta file back (ReplicationDeltaProvider.MergeDelta)
    /// undoes the commit.
    /// </summary>
    internal sealed class DeltaDifferencingStream : Stream
    {
        private const int CopyChunk = 1 << 20;

        private readonly Stream baseStream;
        private readonly bool ownsBaseStream;

        // Staged writes in the order made; a later one wins where they overlap.
        private readonly List<KeyValuePair<long, byte[]>> extents = new List<KeyValuePair<long, byte[]>>();

        private long length;
        private long position;
        private bool disposed;

        /// <param name="baseStream">The file; it must be seekable, and writable for CommitChanges.</param>
        /// <param name="ownsBaseStream">Whether the base stream is disposed with this stream.</param>
        public DeltaDifferencingStream(Stream baseStream, bool ownsBaseStream)
        {
            this.baseStream = baseStream ?? throw new ArgumentNullException(nameof(baseStream));
            if (!baseStream.CanSeek)
                throw new ArgumentException("the base stream must be seekable", nameof(baseStream));
            this.ownsBaseStream = ownsBaseStream;
            length = baseStream.Length;
        }

        public override bool CanRead => !disposed && baseStream.CanRead;

        public override bool CanSeek => !disposed;

        public override bool CanWrite => !disposed;

        public override long Length
        {
            get
            {
                CheckDisposed();
                return length;
            }
        }

        public override long Position
        {
            get
            {
                CheckDisposed();
                return position;
            }
            set
            {
                CheckDisposed();
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));
                position = value;
            }
        }

        /// <summary>
        /// Stages count bytes of data at offset; a null data stages zeros. The staged length grows
        /// to cover the range.
        /// </summary>
        public void AddExtent(long offset, byte[] data, int count)
        {
            CheckDisposed();
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));
            if (count < 0 || (data != null && count > data.Length))
                throw new ArgumentOutOfRangeException(nameof(count));

            var copy = new byte[count];
            if (data != null)
                Buffer.BlockCopy(data, 0, copy, 0, count);
            extents.Add(new KeyValuePair<long, byte[]>(offset, copy));
            if (offset + count > length)
                length = offset + count;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckDisposed();
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || buffer.Length - offset < count)
                throw new ArgumentOutOfRangeException(nameof(count));

            if (position >= length || count == 0)
                return 0;
            count = (int)Math.Min(count, length - position);

            // The base file first (zeros past its end), then every staged write over it.
            Array.Clear(buffer, offset, count);
            long baseLength = baseStream.Length;
            if (position < baseLength)
            {
                int fromBase = (int)Math.Min(count, baseLength - position);
                baseStream.Position = position;
                int done = 0;
                while (done < fromBase)
                {
                    int n = baseStream.Read(buffer, offset + done, fromBase - done);
                    if (n <= 0)
                        break;
                    done += n;
                }
            }

            long end = position + count;
            foreach (var extent in extents)
            {
                long s = Math.Max(extent.Key, position);
                long e = Math.Min(extent.Key + extent.Value.Length, end);
                if (s < e)
                    Buffer.BlockCopy(extent.Value, (int)(s - extent.Key), buffer, offset + (int)(s - position), (int)(e - s));
            }

            position += count;
            return count;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckDisposed();
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || buffer.Length - offset < count)
                throw new ArgumentOutOfRangeException(nameof(count));

            var data = new byte[count];
            Buffer.BlockCopy(buffer, offset, data, 0, count);
            AddExtent(position, data, count);
            position += count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckDisposed();
            long target;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    target = offset;
                    break;
                case SeekOrigin.Current:
                    target = position + offset;
                    break;
                case SeekOrigin.End:
                    target = length + offset;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(origin));
            }
            Position = target;
            return position;
        }

        /// <summary>
        /// Stages a new length; bytes past it are dropped from the staged extents when read.
        /// </summary>
        public override void SetLength(long value)
        {
            CheckDisposed();
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value));
            length = value;
        }

        public override void Flush()
        {
        }

        /// <summary>
        /// Writes the staged changes into the file at path (the base stream). First the delta file
        /// at deltaPath is made with the file's original bytes of every range about to change and
        /// its original length, and finalized, so a failure part way leaves an undo that restores
        /// the file. The delta file must not exist yet.
        /// </summary>
        public void CommitChanges(string path, string deltaPath)
        {
            CheckDisposed();
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (deltaPath == null)
                throw new ArgumentNullException(nameof(deltaPath));
            if (!baseStream.CanWrite)
                throw new InvalidOperationException("\"" + path + "\" is open read only");

            long originalLength = baseStream.Length;

            ReplicationDeltaProvider.CreateDeltaFile(deltaPath, originalLength);
            using (var undo = new ReplicationDeltaProvider(deltaPath))
            {
                foreach (var extent in extents)
                {
                    SaveOriginal(undo, extent.Key, extent.Key + extent.Value.Length, originalLength);
                }
                if (length < originalLength)
                {
                    SaveOriginal(undo, length, originalLength, originalLength);
                }
                undo.FinalizeFile();
            }

            foreach (var extent in extents)
            {
                if (extent.Key >= length)
                    continue;
                int count = (int)Math.Min(extent.Value.Length, length - extent.Key);
                if (count == 0)
                    continue;
                baseStream.Position = extent.Key;
                baseStream.Write(extent.Value, 0, count);
            }
            if (baseStream.Length != length)
                baseStream.SetLength(length);
            baseStream.Flush();

            extents.Clear();
        }

        // Appends to the undo the original bytes of [start, end) that lie within the original file.
        private void SaveOriginal(ReplicationDeltaProvider undo, long start, long end, long originalLength)
        {
            end = Math.Min(end, originalLength);
            var chunk = new byte[(int)Math.Min(CopyChunk, Math.Max(0, end - start))];
            while (start < end)
            {
                int count = (int)Math.Min(chunk.Length, end - start);
                baseStream.Position = start;
                int done = 0;
                while (done < count)
                {
                    int n = baseStream.Read(chunk, done, count - done);
                    if (n <= 0)
                        throw new EndOfStreamException();
                    done += n;
                }
                undo.AppendBlock(start, chunk, 0, count);
                start += count;
            }
        }

        private void CheckDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(DeltaDifferencingStream));
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
                if (disposing)
                {
                    extents.Clear();
                    if (ownsBaseStream)
                        baseStream.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
