/*
 * Writes replicated blocks into target files and tracks how many bytes of the expected change
 * ranges have been written. The constructor matches each file descriptor to a repository file and
 * stores its change ranges as inclusive offset pairs keyed by file id, also summing their lengths
 * into MaxProgress. WriteBlock keeps one stream open at a time: a block for a different file id
 * flushes and closes the current one, then a subclass opens the new path as a virtual disk or raw
 * file. Each written or skipped span feeds UpdateProgress, which uses FindExtent's binary search
 * over the current file's ranges to count only bytes inside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Lannoto.Common.Compression.QuickLz;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Providers.Replication.Data;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Replication.Providers.Target.Base
{
    internal abstract class ReplicationTargetWriter : IDisposable
    {
        /// <summary>
        /// Inclusive byte span of one change range; the second constructor argument is stored as
        /// the end offset, so callers pass offset + length - 1.
        /// </summary>
        protected struct Range
        {
            public readonly long StartOffset;
            public readonly long EndOffset;

            public Range(long offset, long length)
            {
                StartOffset = offset;
                EndOffset = length;
            }
        }


        /// <summary>
        /// Shared all-zero buffer used as the source when zero blocks must be physically written,
        /// letting a block of any length be written in chunks of at most 2 MiB.
        /// </summary>
        protected static readonly byte[] emptyArray = new byte[2 * 1024 * 1024];
        protected readonly ReplicationRepositoryProvider Repo;
        protected readonly DateTime Version;
        /// <summary>
        /// Change ranges per repository file id; FindExtent expects each array in ascending offset
        /// order. The dictionary is also the lock object guarding currentProgress.
        /// </summary>
        protected readonly Dictionary<UInt64, Range[]> changeRanges =
            new Dictionary<UInt64, Range[]>();

        protected readonly ILogProvider logger;
        private readonly bool SetReadOnly;

        protected bool disposed;
        protected string ReplicationFilePath;
        protected Stream CurrentStream;
        /// <summary>
        /// Id of the file CurrentStream writes to; 0 means none is open, which is why WriteBlock
        /// rejects a file id of 0.
        /// </summary>
        protected UInt64 currentFile;
        /// <summary>
        /// Set by the open methods; when false, blocks without data are counted as progress but
        /// nothing is written for them.
        /// </summary>
        protected bool writeZeros;
        /// <summary>
        /// Change ranges of currentFile, read by UpdateProgress and FindExtent; null while no file
        /// is open.
        /// </summary>
        protected Range[] currentChangeRanges;

        // optimization step, we don't want the system to retrieve
        // the method constantly, we only need this once
        // so we store it in a field and only retrieve it once
        protected MethodBase writeBlockMethodBase;

        #region Constructor

        internal ReplicationTargetWriter(
            DateTime version,
            ReplicationRepositoryProvider repo,
            ILogProvider logger,
            ReplicationFileDescriptor[] fileDescriptors,
            // if set, the file is marked read only
            // when its stream is closed
            bool setReadOnly)
        {
            this.logger = logger ?? BlankLogProvider.Instance;
            SetReadOnly = setReadOnly;

            // The version must be a real UTC timestamp; a default value is rejected as if it were
            // null.
            if (version == default(DateTime))
            {
                throw new ArgumentNullException("version");
            }
            if (version.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("version");
            }
            if (repo == null)
            {
                throw new ArgumentNullException("repo");
            }
            if (fileDescriptors == null || fileDescriptors.Any(x => x == null))
            {
                throw new ArgumentNullException("fileDescriptors");
            }
            Repo = repo;
            Version = version;

            // Total bytes expected across all files, the sum of every descriptor's range lengths;
            // CurrentProgress counts toward it.
            MaxProgress = fileDescriptors.Sum(
                x => x.ChangeRanges.Sum(y => y.Value));

            var knownFiles = Repo.Files(Version);

            foreach (var descriptor in fileDescriptors)
            {
                var descriptorname = descriptor.FileIdentifier.Trim();
                // Identifiers match after trimming the descriptor name and ignoring case; a
                // descriptor with no match aborts construction.
                var file = Array.Find(knownFiles, delegate (ReplicationFile x)
                    {
                        return string.Equals(x.Identifier, descriptorname,
                            StringComparison.OrdinalIgnoreCase);
                    });

                if (file == default(ReplicationFile))
                {
                    throw new Exception(
                        "could not match file to change ranges");
                }
                // Each key/value pair is an offset and a length, turned into an inclusive range:
                // offset 4096 with length 512 becomes 4096..4607. A file id seen twice makes
                // Dictionary.Add throw.
                changeRanges.Add(file.FileId,
                    descriptor.ChangeRanges.Select(
                    x => new Range(x.Key, x.Key + x.Value - 1))
                    .ToArray());
            }
        }

        #endregion Constructor

        #region IDisposable Implementation

        /// <summary>
        /// Returns true when the writer was already disposed and false when this call released the
        /// stream; it also resets currentFile so no file counts as open.
        /// </summary>
        protected virtual bool Dispose(bool disposing)
        {
            if (disposed)
            {
                return true;
            }
            var method = MethodBase.GetCurrentMethod();
            logger.Trace(this, method, "disposing current stream");
            if (CurrentStream != null)
            {
                CurrentStream.Dispose();
            }
            currentFile = 0;
            CurrentStream = null;
            ReplicationFilePath = null;
            logger.Trace(this, method, "writer disposed");
            disposed = true;

            return false;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Implementation

        #region Internal Methods

        /// <summary>
        /// Ends work on the current file: flushes and closes its stream, reapplies the read-only
        /// attribute when requested, and clears the per-file state so the next WriteBlock reopens a
        /// file. With nothing open it only clears the fields.
        /// </summary>
        internal void Flush()
        {
            var method = MethodBase.GetCurrentMethod();
            logger.Trace(this, method, "flushing current stream");
            if (CurrentStream != null)
            {
                CurrentStream.Flush();
            }
            logger.Trace(this, method, "disposing current stream");
            if (CurrentStream != null)
            {
                CurrentStream.Dispose();
                CurrentStream = null;
            }
            if (SetReadOnly && ReplicationFilePath != null)
            {
                // We reapply the Read Only chmod bit when we close the 
                // last opened stream. 
                NativeMethods.SetReadonlyFileAttribute(ReplicationFilePath);
            }
            ReplicationFilePath = null;
            currentChangeRanges = null;
            currentFile = 0;
            logger.Trace(this, method, "current stream disposed");
        }

        public void WriteBlock(
            UInt64 fileId,
            ReplicationBlockDetails block)
        {
            if (block.Offset < 0)
            {
                throw new ArgumentOutOfRangeException("Offset");
            }
            if (fileId == 0)
            {
                throw new ArgumentNullException("fileId");
            }
            // Switching files closes the previous one first, so at most one target stream is open
            // at a time; consecutive blocks for the same file reuse the open stream.
            if (fileId != currentFile)
            {
                // sizable optimization step for logging
                writeBlockMethodBase = writeBlockMethodBase ??
                    MethodBase.GetCurrentMethod();
                Flush();

                bool isVirtual, vhdx;
                ReplicationFilePath = Repo.FilePathForUpdate(fileId,
                    Version, out isVirtual, out vhdx);

                // A file id not given to the constructor makes this lookup throw
                // KeyNotFoundException.
                currentChangeRanges = changeRanges[fileId];
                logger.Trace(this, writeBlockMethodBase,
                    string.Format("opening target file for fileID {0} at \"{1}\"",
                        fileId,
                        ReplicationFilePath));
                if (isVirtual)
                {
                    logger.Trace(this, writeBlockMethodBase,
                        "opening as virtual disk");
                    CurrentStream = OpenVirtualFile(ReplicationFilePath, vhdx,
                        out writeZeros);
                }
                else
                {
                    logger.Trace(this, writeBlockMethodBase,
                        "opening as raw file");
                    CurrentStream = OpenRawFile(ReplicationFilePath, out writeZeros);
                }
                logger.Trace(this, writeBlockMethodBase, "file opened");
                currentFile = fileId;
            }
            // The CRC is checked after any file switch, so a corrupt block can leave the new file
            // opened but unwritten.
            if (!block.IsCRCValid)
            {
                throw new Exception("corrupt data detected");
            }
            // Blocks are placed by absolute offset, so within a file they need not arrive in
            // order.
            CurrentStream.Seek(block.Offset, SeekOrigin.Begin);
            int length = block.Length;
            // A block without data stands for a run of zeros of the given length.
            if (block.Data == null)
            {
                if (writeZeros)
                {
                    var offset = block.Offset;
                    // Writes the zeros in buffer-sized chunks: a 5 MiB block becomes writes of 2,
                    // 2 and 1 MiB, each reported to UpdateProgress with its own offset.
                    while (length > 0)
                    {
                        int arrayLength = Math.Min(length, emptyArray.Length);

                        CurrentStream.Write(emptyArray, 0, arrayLength);
                        UpdateProgress(offset, arrayLength);
                        length -= arrayLength;
                        offset += arrayLength;
                    }
                }
                else
                {
                    UpdateProgress(block.Offset, length);
                }
            }
            else
            {
                // Data is QuickLZ compressed; the decompressed size must equal the block length
                // before anything is written.
                var uncompressed = QuickLz.Decompress(block.Data);
                if (uncompressed.Length != length)
                {
                    throw new Exception(
                        "block did not decompress to the expected size");
                }
                CurrentStream.Write(uncompressed, 0, length);
                UpdateProgress(block.Offset, length);
            }
        }

        #endregion Internal Methods

        #region Protected Methods

        /// <summary>
        /// Adds to currentProgress only the bytes of the span that fall inside the current file's
        /// change ranges. The span's first and last bytes are located with FindExtent; a negative
        /// result is an insertion point, and if both ends share the same insertion point the span
        /// lies wholly in a gap and adds nothing. The loop then covers ranges from the start index
        /// up to an exclusive end index and sums each overlap.
        /// </summary>
        protected void UpdateProgress(long startOffset, int length)
        {
            lock (changeRanges)
            {
                var finalOffset = (startOffset + length) - 1;
                var startExtent = FindExtent(startOffset);
                var finalExtent = FindExtent(finalOffset);
                int offset;
                if (startExtent < 0)
                {
                    if (finalExtent == startExtent)
                    {
                        return;
                    }
                    startExtent = - ( startExtent + 1 );
                }
                if (finalExtent < 0)
                {
                    finalExtent = -( finalExtent + 1 );
                }
                else
                {
                    // A found final index is made exclusive; a negative one, once complemented, is
                    // already the index of the first range past the span.
                    finalExtent += 1;
                }

                // Example with ranges 0..99 and 200..299: offset 50, length 200 gives final offset
                // 249, start index 0 and end index 2, so it adds 99 - 50 + 1 = 50 and 249 - 200 +
                // 1 = 50, 100 in total.
                for (offset = startExtent; offset < finalExtent; offset++)
                {
                    var extent = currentChangeRanges[offset];
                    currentProgress +=
                        Math.Min(finalOffset, (long)extent.EndOffset) -
                        Math.Max(startOffset, (long)extent.StartOffset) + 1;
                }
            }
        }

        protected long currentProgress;

        public long CurrentProgress
        {
            get
            {
                lock (changeRanges)
                {
                    return this.currentProgress;
                }
            }
        }

        public long MaxProgress { get; private set; }


        // binary search in the style of Array.BinarySearch, modified to work with ranges
        protected int FindExtent(long target)
        {
            int low = 0;
            int high = currentChangeRanges.Length - 1;
            while (low <= high)
            {
                int middle = low + high >> 1;
                var extent = currentChangeRanges[middle];
                // Range lies wholly before target, so search the upper half; the next case is
                // wholly after it, and otherwise target is within the inclusive bounds.
                if (extent.StartOffset < target && extent.EndOffset < target)
                {
                    low = middle + 1;
                    continue;
                }
                else if (extent.StartOffset > target && extent.EndOffset > target)
                {
                    high = middle - 1;
                    continue;
                }
                else
                {
                    return middle;
                }
            }
            return ~low;
        }

        /// <summary>
        /// Subclasses open the target stream and report through writeZeros whether zero blocks must
        /// be written out.
        /// </summary>
        protected abstract Stream OpenVirtualFile(string path, bool vhdx,
            out bool writeZeros);

        protected abstract Stream OpenRawFile(string path,
            out bool writeZeros);

        #endregion Protected Methods

    }
}
