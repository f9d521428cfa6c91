/*
 * Stores variable-size payloads as chains of fixed-size frames in one main stream, with a header
 * copy and two metadata copies kept in separate streams. Creating writes the header to the main
 * stream and to its copy, then builds metadata in which every address is free; opening reads the
 * header, falling back to the copy, and then the first readable metadata copy. Metadata maps pages
 * to frames: a page lives in the frame with its own number unless PageToFrame moves it elsewhere,
 * and FreeFrames holds the unallocated numbers, all guarded by _metadataLock. Payload writes, page
 * moves and flushes run as keyed tasks on a priority scheduler, and their failures are captured
 * and rethrown by later calls such as Flush or Release. Release drains the scheduler, closes the
 * stream and reports every collected failure at once.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.Concurrency;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Utils;
using JetBrains.Annotations;
using MoreLinq;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// Parched Page File (PPF).
    /// </summary>
    /// <remarks>
    /// Not thread safe, but can be used with multiple threads as long as the thread switchover events
    /// establish happens before relationships (e.g. task scheduler support).
    /// </remarks>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal class Ppf : Releasable, IPageIO, IFrameIO
    {
        /// <summary>
        /// Key part of QualifiedInstanceIdFieldName, which Release uses as an exception Data key;
        /// ToString also shows it.
        /// </summary>
        public const string InstanceIdFieldName = "InstanceId";
        public const string QualifiedInstanceIdFieldName = nameof(Ppf) + "." + InstanceIdFieldName;

        /// <summary>
        /// Random per-object identifier in 32-hex-digit "N" form, so two Ppf objects opened on the
        /// same Id can be told apart in traces and exception data.
        /// </summary>
        public readonly string InstanceId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Supplies the main stream, the header and metadata copy streams, the memory allocator,
        /// options and session context; every stream this class opens comes from it.
        /// </summary>
        private readonly PpfStartParams _startParams;

        /// <summary>
        /// Store identifier copied from the start parameters; a header read back must carry the
        /// same value or it is treated as corrupt.
        /// </summary>
        public readonly int Id;
        /// <summary>
        /// Main frame stream; its Header supplies FrameSize, so frame I/O works only after
        /// WriteHeader or ReadHeader has set it. Release sets it to null.
        /// </summary>
        private PpfMainStream _ppfMainStream;
        /// <summary>
        /// Access mode for the main stream; each public constructor assigns it before
        /// CreatePpfMainStream reads it.
        /// </summary>
        private readonly FileAccess _fileAccess;

        /// <summary>
        /// Guards _metadata: lookups take the reader lock, and any change to FreeFrames,
        /// PageToFrame or SlackSpaceBytes takes the writer lock. Frame I/O itself runs after the
        /// lock is released.
        /// </summary>
        private readonly ReaderWriterLock _metadataLock = new ReaderWriterLock();
        /// <summary>
        /// Page-to-frame map, free frame set and slack byte count; null until created or read, and
        /// reset to null if creation fails.
        /// </summary>
        internal StoreMetadata _metadata;
        /// <summary>
        /// Set by ReadMetadata from the copy that was loaded at open.
        /// </summary>
        private byte[] _metadataHash;

        public const int SchedulerBoundedCapacity = 128;
        /// <summary>
        /// Runs deferred reads, moves, writes and flushes, each created with a long key;
        /// WriteFrameLater uses the frame number as the key.
        /// </summary>
        private readonly SerialPriorityScheduler<long> _scheduler;

        /// <summary>
        /// Holds failures of background tasks so that later calls (Flush, Release and the *Later
        /// methods) can rethrow them on the caller's thread.
        /// </summary>
        public readonly TaskFailureHandler TaskFailureHandler = new TaskFailureHandler();

        /// <summary>
        /// Scratch array reused by OptimizePagesLater for destination page numbers; its length,
        /// OptimizationBatchSize, is the most frames one call may pass.
        /// </summary>
        private readonly uint[] _optimizationFrameNumberBuffer;


        /// <summary>
        /// Shared setup for both public constructors; it opens no stream.
        /// </summary>
        private Ppf(PpfStartParams startParams)
        {
            _startParams = startParams;

            Id = _startParams.Id;

            _scheduler = new SerialPriorityScheduler<long>(SchedulerBoundedCapacity, startParams.AbortableSessionContext);
            _optimizationFrameNumberBuffer = new uint[startParams.PPFOptions.OptimizationBatchSize];
        }

        /// <summary>
        /// Creates a new store; the mode is always read-write because the header and metadata must
        /// be written.
        /// </summary>
        public Ppf(PpfStartParams startParams, int frameSize) : this(startParams)
        {
            _fileAccess = FileAccess.ReadWrite;
            CreateNew(frameSize);
        }

        /// <summary>
        /// Opens an existing store with the caller's access mode.
        /// </summary>
        public Ppf(PpfStartParams startParams, FileAccess fileAccess) : this(startParams)
        {
            _fileAccess = fileAccess;
            Open();
        }

        public override string ToString()
        {
            return $"PPF {Id} [{InstanceIdFieldName}: {InstanceId} ({_fileAccess})]";
        }

        /// <summary>
        /// Builds a ComputedStoreMetadata snapshot from _metadata under the reader lock; mask
        /// limits which values are computed, and freeFrameFraction is passed through unchanged.
        /// </summary>
        internal ComputedStoreMetadata GetComputedStoreMetadata(double freeFrameFraction,
                                                                ComputedStoreMetadata.ComputeValues mask = ComputedStoreMetadata.ComputeValues.All)
        {
            _metadataLock.AcquireReaderLock(ThreadingConstants.WaitInfinitely);
            try
            {
                return new ComputedStoreMetadata(_metadata, FrameSize, freeFrameFraction, mask);
            }
            finally
            {
                _metadataLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Computes only the used-frame count, with 0 as the free fraction.
        /// </summary>
        public ulong NumberOfUsedFrames
            => GetComputedStoreMetadata(0, ComputedStoreMetadata.ComputeValues.NumberOfUsedFrames).NumberOfUsedFrames;

        /// <summary>
        /// Hash recorded when metadata is read at open; on a newly created store the field stays
        /// null, which converts to an empty span.
        /// </summary>
        public ReadOnlySpan<byte> MetadataHash => _metadataHash;

        /// <summary>
        /// Exposes the scheduler so callers can queue their own keyed tasks alongside the frame
        /// writes.
        /// </summary>
        public ISchedulerTaskFactory<long> TaskFactory => _scheduler;

        #region Header Serialization

        /// <summary>
        /// Writes the header into the main stream, flushing before Header is set, then into a
        /// separate header copy stream. The copy is opened with FileMode.CreateNew, so this throws
        /// if a copy file already exists.
        /// </summary>
        private void WriteHeader(int frameSize)
        {
            var header = new StoreHeader(Id, frameSize);
            
            Tracer.Debug($"Writing {this} header to main stream", this);
            // The header is serialized into a fixed 4096-byte block, the same size ReadHeader
            // reads back.
            var buf = new byte[4096];
            header.WriteTo(buf);
            _ppfMainStream.WriteHeader(buf);
            _ppfMainStream.Flush();
            _ppfMainStream.Header = header;

            Tracer.Debug($"Writing {this} header copy", this);
            using (var stream = _startParams.SmartCreateSafeFileHeaderStream(FileMode.CreateNew, FileAccess.Write, FileShare.None, this))
            {
                PpfMainStream.WriteHeader(stream, buf);
            }
        }

        /// <summary>
        /// Reads the header from the main stream; if the read or the ID check reports PPF
        /// corruption, the same 4096-byte buffer is refilled from the header copy. Other exceptions
        /// propagate, and a failure while reading the copy is not caught.
        /// </summary>
        private void ReadHeader()
        {
            StoreHeader header;
            var buf = new byte[4096];
            try
            {
                _ppfMainStream.ReadHeader(buf);
                header = DeserializeHeader(buf);
            }
            catch (Exception ex) when (ex.IndicatesPPFCorruption())
            {
                Tracer.Warn($"Error while reading {this} header, reading second copy", ex, this);
                using (var stream = _startParams.SmartCreateSafeFileHeaderStream(FileMode.Open, FileAccess.Read, FileShare.Read, this))
                {
                    PpfMainStream.ReadHeader(stream, buf);
                    header = DeserializeHeader(buf);
                }
            }
            // Header is set only after a copy has deserialized and passed the ID check.
            _ppfMainStream.Header = header;
        }

        /// <summary>
        /// Rejects a header whose ID differs from this store's Id, so a file belonging to another
        /// store is reported as header corruption.
        /// </summary>
        private StoreHeader DeserializeHeader(byte[] buffer)
        {
            var header = StoreHeader.ReadFrom(buffer, true);
            if (Id != header.Id)
            {
                throw new PPFFormatException(PPFFormatErrorReason.PPFHeaderCorruption, $"Header has PPF ID {header.Id} instead of {Id}");
            }
            return header;
        }
        #endregion

        #region Metadata Serialization
        /// <summary>
        /// Serializes _metadata into copy 1 and then copy 2, each stream recreated with
        /// FileMode.Create. The hash of copy 1 becomes the reference, and a different hash for copy
        /// 2 throws InvalidOperationException after both files are written. Both callers hold the
        /// writer lock.
        /// </summary>
        private void WriteMetadata()
        {
            byte[] hash1 = null;
            byte[] hash2 = null;
            for (int copyNumber = 1; copyNumber <= 2; ++copyNumber)
            {
                using (var ms = _startParams.SmartCreateSafeFileMetadataStream(
                    copyNumber,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.Read,
                    this)
                )
                {
                    hash1 = StoreMetadataSerializer.Serialize(ms, _metadata);
                }
                Tracer.Debug($"Wrote {this} metadata copy {copyNumber}: {ByteArray.ToHexString(hash1)}", this);

                // Serialize must return a hash; the comparison below depends on it.
                if (hash1 == null)
                {
                    throw new NotSupportedException("Metadata hash was not computed");
                }
                // First pass: copy 1's hash becomes the reference for copy 2.
                if (hash2 == null)
                {
                    hash2 = hash1;
                }
                else if (!ByteArray.EqualityComparer.Equals(hash2, hash1))
                {
                    throw new InvalidOperationException("Metadata copies hash mismatch");
                }
            }
        }

        /// <summary>
        /// Builds fresh metadata under the writer lock, with no page remapped and the whole address
        /// range free, then persists both copies. On failure _metadata goes back to null so no
        /// half-built state stays in memory.
        /// </summary>
        private void CreateAndWriteMetadata()
        {
            _metadataLock.AcquireWriterLock(ThreadingConstants.WaitInfinitely);
            try
            {
                // The free interval ends at (1 << (AddressByteCount * 8)) - 1 because * binds
                // tighter than <<; with AddressByteCount 3 that is 0 to 16,777,215.
                _metadata = new StoreMetadata
                {
                    FreeFrames = new UInt32IntervalSet(new[]
                    {
                        /* PPF metadata limitation: all the 24 bit addresses are free. This is going to be
                         * restricted by file format limitations which should be enforced elsewhere. */
                        new UInt32ClosedInterval(0, (1 << PageStoreInfo.AddressByteCount * 8) - 1)
                    }),
                    PageToFrame = new Dictionary<uint, uint>(),
                };

                WriteMetadata();
            }
            catch
            {
                _metadata = null;
                throw;
            }
            finally
            {
                _metadataLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Reads one metadata copy; any exception, not only corruption, is logged as a warning and
        /// turned into null so the caller can try the other copy.
        /// </summary>
        [ContractAnnotation("=> notnull, hash:notnull; => null, hash:null")]
        private (StoreMetadata metadata, byte[] hash)? ReadMetadata(int copyNumber)
        {
            try
            {
                using (var ms = _startParams.SmartCreateSafeFileMetadataStream(
                    copyNumber,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    this)
                )
                {
                    var meta = StoreMetadataSerializer.Deserialize(ms);
                    Tracer.Debug($"Read {this} metadata copy {copyNumber}: {ByteArray.ToHexString(meta.Item2)}", this);
                    return meta;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Error reading {this} metadata copy {copyNumber}", ex, this);
                return null;
            }
        }

        /// <summary>
        /// Keeps the first copy that deserializes, trying copy 1 before copy 2, and stores its
        /// metadata and hash together. The copies are not compared with each other; if neither
        /// reads, opening fails.
        /// </summary>
        private void ReadMetadata()
        {
            _metadataLock?.AcquireWriterLock(ThreadingConstants.WaitInfinitely);
            try
            {
                for (int i = 1; i <= 2; ++i)
                {
                    var res = ReadMetadata(i);
                    if (res != null)
                    {
                        (_metadata, _metadataHash) = res.Value;
                        return;
                    }
                }

                throw new InvalidOperationException("Failed to read store metadata");
            }
            finally
            {
                _metadataLock?.ReleaseWriterLock();
            }
        }
        #endregion

        /// <summary>
        /// Opens the main stream once; a second call throws rather than replacing a stream that is
        /// already open.
        /// </summary>
        private void CreatePpfMainStream(FileMode fileMode)
        {
            if (_ppfMainStream != null)
            {
                throw new InvalidOperationException("Cannot overwrite an open stream");
            }
            _ppfMainStream = _startParams.CreatePpfMainStream(fileMode, _fileAccess);
        }

        /// <summary>
        /// The stream must exist before WriteHeader writes into it, and metadata follows the
        /// header. An exception inside a constructor leaves the caller no reference to dispose, so
        /// the base Dispose runs here before rethrowing.
        /// </summary>
        private void CreateNew(int frameSize)
        {
            // Frame size is checked before any file is created.
            if (frameSize <= 0)
            {
                throw new ArgumentException($"Invalid frame size {frameSize}", nameof(frameSize));
            }
            try
            {
                Tracer.Info($"Creating {this}", this);
                CreatePpfMainStream(FileMode.CreateNew);
                WriteHeader(frameSize);
                CreateAndWriteMetadata();
            }
            catch (Exception ex)
            {
                Tracer.Error($"Error while creating {this}", ex, this);
                base.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens the main stream, then reads the header, which sets FrameSize, then the metadata;
        /// failures are disposed and rethrown as in CreateNew.
        /// </summary>
        private void Open()
        {
            try
            {
                Tracer.Info($"Opening {this}", this);
                CreatePpfMainStream(FileMode.Open);
                ReadHeader();
                ReadMetadata();
            }
            catch (Exception ex)
            {
                Tracer.Error($"Error while opening {this}", ex, this);
                base.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Read from the header held by the main stream, so it fails once Release has cleared the
        /// stream.
        /// </summary>
        public int FrameSize => _ppfMainStream.Header.FrameSize;

        public long SizeOnDisk => _ppfMainStream.SizeOnDisk;

        #region IFrameIO, IPageIO

        /// <summary>
        /// A frame is free when its number is in FreeFrames. Callers hold the metadata lock.
        /// </summary>
        private bool IsFreeFrame(uint frameNumber) => _metadata.FreeFrames.Contains(frameNumber);

        /// <summary>
        /// Tests the frame number as a page key: while page N is remapped, frame N stays out of
        /// FreeFrames but page N's data lives elsewhere, so frame N counts as reserved.
        /// </summary>
        private bool IsReservedFrame(uint frameNumber) => _metadata.PageToFrame.ContainsKey(frameNumber);

        public PageStoreInfo PageStoreInfo => _ppfMainStream.PageStoreInfo;

        #region PageIO

        /// <summary>
        /// Resolves a page to its frame: the mapped frame if PageToFrame has an entry, otherwise
        /// the frame with the same number. Example: with 7→42 mapped, page 7 gives 42 and page 8
        /// gives 8.
        /// </summary>
        public uint GetFrameNumber(uint pageNumber)
        {
            _metadataLock.AcquireReaderLock(ThreadingConstants.WaitInfinitely);
            try
            {
                return _metadata.PageToFrame.TryGetValue(pageNumber, out var frameNumber) ? frameNumber : pageNumber;
            }
            finally
            {
                _metadataLock.ReleaseReaderLock();
            }
        }
        #endregion
        #region FrameIO

        /// <summary>
        /// Checks under the reader lock and rejects a free or reserved frame as a format error,
        /// then reads without holding the lock.
        /// </summary>
        public void ReadFrame(uint frameNumber, int offsetInFrame, byte[] buffer, int offsetInBuffer, int count)
        {
            _metadataLock.AcquireReaderLock(ThreadingConstants.WaitInfinitely);
            try
            {
                if (IsFreeFrame(frameNumber))
                {
                    throw new PPFFormatException(PPFFormatErrorReason.UnexpectedFreeFrame, $"Cannot read from frame {frameNumber} because it is free");
                }
                if (IsReservedFrame(frameNumber))
                {
                    throw new PPFFormatException(PPFFormatErrorReason.UnexpectedPageToFrameMap, $"Cannot read from frame {frameNumber} because it is reserved");
                }
            }
            finally
            {
                _metadataLock.ReleaseReaderLock();
            }
            // The lock is already released here, so metadata can change between the check and the
            // read.
            _ppfMainStream.ReadFrame(frameNumber, offsetInFrame, buffer, offsetInBuffer, count);
        }

        /// <summary>
        /// Unlike ReadFrame, this rejects only free frames; a reserved frame may still be written.
        /// </summary>
        public void WriteFrame(uint frameNumber, byte[] buffer, int offsetInBuffer, int count)
        {
            _metadataLock.AcquireReaderLock(ThreadingConstants.WaitInfinitely);
            try
            {
                if (IsFreeFrame(frameNumber))
                {
                    throw new PPFFormatException(PPFFormatErrorReason.UnexpectedFreeFrame, $"Cannot write to frame {frameNumber} because it is free");
                }
            }
            finally
            {
                _metadataLock.ReleaseReaderLock();
            }
            _ppfMainStream.WriteFrame(frameNumber, buffer, offsetInBuffer, count);
        }

        /// <summary>
        /// Queues WriteFrame on the scheduler keyed by frame number. The task owns the lease and
        /// disposes it after the write, so the caller must not release or reuse the buffer itself.
        /// </summary>
        public Task WriteFrameLater(uint frameNumber, ILease<byte[]> bufferLease, int offsetInBuffer, int count)
        {
            return _scheduler.CreateTask(frameNumber, () =>
            {
                using (bufferLease)
                {
                    WriteFrame(frameNumber, bufferLease.Instance, offsetInBuffer, count);
                }
            }, TaskCreationOptions.None, true);
        }
        #endregion
        #endregion

        #region Page Allocation

        /// <summary>
        /// Frees one page: if it is remapped, both its mapped frame and its own-numbered frame
        /// return to FreeFrames; otherwise only the frame with its number does. Example: page 7
        /// mapped to 42 frees 42 and 7. A frame that is already free throws, and the mapping
        /// removal and any earlier insert stay in place. The caller holds the writer lock.
        /// </summary>
        private void MarkPageAsFree(uint pageNumber)
        {
            if (_metadata.PageToFrame.TryGetValue(pageNumber, out var mappedFrameNumber))
            {
                _metadata.PageToFrame.Remove(pageNumber);
                if (!_metadata.FreeFrames.TryInsert(mappedFrameNumber))
                {
                    throw new InvalidOperationException($"Frame number {mappedFrameNumber} is already free (page number {pageNumber})");
                }
            }
            else
            {
                mappedFrameNumber = pageNumber;
            }

            if (!_metadata.FreeFrames.TryInsert(pageNumber))
            {
                throw new InvalidOperationException($"Page number {pageNumber} is already free (frame number {mappedFrameNumber})");
            }
        }

        /// <summary>
        /// Frees every page under one writer lock, then lowers SlackSpaceBytes by the caller's
        /// amount. If one page throws, pages freed before it stay free and the slack count is left
        /// unchanged.
        /// </summary>
        public void MarkPagesAsFree(IEnumerable<uint> pagesToFree, long slackSpaceFreed)
        {
            _metadataLock.AcquireWriterLock(ThreadingConstants.WaitInfinitely);
            try
            {
                foreach (var pageNumber in pagesToFree)
                {
                    MarkPageAsFree(pageNumber);
                }
                _metadata.SlackSpaceBytes -= slackSpaceFreed;
            }
            finally
            {
                _metadataLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Loads the page stored in a frame and checks that it belongs there: a mapped page must
        /// map to this frame, and an unmapped page must have the frame's number. On any failure the
        /// exception gains PPF, frame and page details and the page is disposed; on success the
        /// caller owns the page.
        /// </summary>
        private Page ReadPageForOptimization(uint srcFrameNumber)
        {
            Page srcPage = null;
            try
            {
                srcPage = new Page(srcFrameNumber, this, _startParams.MemAllocator);
                srcPage.ValidatePageInfo(srcPage.PageNumber, null, null);

                _metadataLock.AcquireReaderLock(ThreadingConstants.WaitInfinitely);
                try
                {
                    if (_metadata.PageToFrame.TryGetValue(srcPage.PageNumber, out var mappedFrameNumber))
                    {
                        if (mappedFrameNumber != srcFrameNumber)
                        {
                            throw new PPFFormatException(PPFFormatErrorReason.PageNumberMismatch, $"Page read from frame {srcFrameNumber} had unexpected page number {srcPage.PageNumber} (mapped frame number: {mappedFrameNumber})");
                        }
                    }
                    else if (srcPage.PageNumber != srcFrameNumber)
                    {
                        throw new PPFFormatException(PPFFormatErrorReason.PageNumberMismatch, $"Expected to read page with number {srcFrameNumber} from frame {srcFrameNumber}, but page number was {srcPage.PageNumber}");
                    }
                }
                finally
                {
                    _metadataLock.ReleaseReaderLock();
                }

                return srcPage;
            }
            catch (Exception ex)
            {
                ex.SetPpf(Id).SetPpfFrame(srcFrameNumber);
                if (srcPage != null)
                {
                    ex.SetPpfPage(srcPage.PageNumber).SetPageType(srcPage.Header.Type);
                    if (srcPage.Header != null)
                    {
                        ex.SetPpfFirstPage(srcPage.Header.ResolvedFirstPageNumber);
                    }
                    srcPage.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Rethrows earlier deferred failures, then queues a read keyed by the source frame and a
        /// move keyed by writePriorityKey that runs only if the read completed. The move action
        /// runs first and the page is disposed after it. A final continuation over both tasks
        /// records a failure in TaskFailureHandler, so errors surface through a later call rather
        /// than to this caller.
        /// </summary>
        private void ReadAndMovePageLater(uint srcFrameNumber, uint writePriorityKey, Action<Page> moveAction, [CallerMemberName] string memberName = null)
        {
            TaskFailureHandler.ThrowDeferredFailuresIfAny(this, nameof(ReadAndMovePageLater));

            var readTask = _scheduler.CreateTask(srcFrameNumber, () => ReadPageForOptimization(srcFrameNumber));

            var moveTask = _scheduler.CreateContinueWith(readTask, writePriorityKey, tsk =>
            {
                moveAction(tsk.Result);
                tsk.Result.Dispose();
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            // Runs whether the read and move succeeded or not; the loop stops at the first task
            // whose failure the handler captures.
            _scheduler.CreateContinueWhenAll(tasks =>
            {
                foreach (var failedTask in tasks)
                {
                    if (TaskFailureHandler.CaptureDeferredFailureIfAny(failedTask, this, memberName))
                    {
                        return;
                    }
                }
            }, TaskContinuationOptions.None, readTask, moveTask);
        }

        /// <summary>
        /// Allocates one destination page number per source frame under a single writer lock, then
        /// queues each move. srcFrameNumbers must be no longer than the OptimizationBatchSize
        /// buffer. Example: frames {100, 101}, with RemoveFirst yielding 5 and then 6, queue 100→5
        /// and 101→6.
        /// </summary>
        public void OptimizePagesLater(ReadOnlySpan<uint> srcFrameNumbers)
        {
            TaskFailureHandler.ThrowDeferredFailuresIfAny(this, nameof(OptimizePagesLater));

            _metadataLock.AcquireWriterLock(ThreadingConstants.WaitInfinitely);
            try
            {
                // Allocate page numbers first to avoid new pages shifting around when optimization is in progress
                for (int i = 0; i < srcFrameNumbers.Length; ++i)
                {
                    _optimizationFrameNumberBuffer[i] = AllocatePageNumber();
                }
            }
            finally
            {
                _metadataLock.ReleaseWriterLock();
            }

            // Iterate the lists simultaneously
            for (int i = 0; i < srcFrameNumbers.Length; ++i)
            {
                OptimizePageLater(srcFrameNumbers[i], _optimizationFrameNumberBuffer[i]);
            }
        }

        /// <summary>
        /// Moves the page read from srcFrameNumber to dstFrameNumber; the destination number is
        /// also the scheduler key for the move.
        /// </summary>
        private void OptimizePageLater(uint srcFrameNumber, uint dstFrameNumber)
        {
            ReadAndMovePageLater(srcFrameNumber, dstFrameNumber, page =>
            {
                OptimizePage(page, dstFrameNumber);
            });
        }

        /// <summary>
        /// Queues moving a remapped page back to the frame with its own number; writePriorityKey
        /// only keys the move on the scheduler.
        /// </summary>
        public void NormalizePageLater(uint srcFrameNumber, uint writePriorityKey)
        {
            ReadAndMovePageLater(srcFrameNumber, writePriorityKey, NormalizePage);
        }
        
        /// <summary>
        /// Under the writer lock, remaps the page to dstFrameNumber and returns any previously
        /// mapped frame to FreeFrames, then writes the page's whole frame buffer to the new frame.
        /// Example: page 7 mapped to 42 and moved to 5 frees 42 and maps 7→5.
        /// </summary>
        private void OptimizePage(Page page, uint dstFrameNumber)
        {
            _metadataLock.AcquireWriterLock(ThreadingConstants.WaitInfinitely);
            try
            {
                if (_metadata.PageToFrame.TryGetValue(page.PageNumber, out var oldMappedFrameNumber))
                {
                    // Only a previously mapped frame is freed; an unmapped page's own-numbered
                    // frame stays allocated and becomes reserved once the new mapping exists.
                    _metadata.FreeFrames.Insert(oldMappedFrameNumber);
                }
                _metadata.PageToFrame[page.PageNumber] = dstFrameNumber;
            }
            finally
            {
                _metadataLock.ReleaseWriterLock();
            }

            var buf = page.InternalBuffer;
            WriteFrame(dstFrameNumber, buf, 0, FrameSize);
        }

        /// <summary>
        /// Reverses a remapping. The page must be mapped to a frame other than its own number, and
        /// its own-numbered frame must still be allocated; the mapping is then dropped, the mapped
        /// frame freed, and the page written to its own-numbered frame. Example: page 7 mapped to
        /// 42 frees 42 and goes to frame 7. Errors gain PPF and page details.
        /// </summary>
        [ContractAnnotation("page:null=>halt")]
        private void NormalizePage(Page page)
        {
            try
            {
                _metadataLock.AcquireWriterLock(ThreadingConstants.WaitInfinitely);
                try
                {
                    if (!_metadata.PageToFrame.TryGetValue(page.PageNumber, out var dstFrameNumber))
                    {
                        throw new PPFFormatException(PPFFormatErrorReason.UnexpectedPageToFrameMap, "Page is not mapped");
                    }
                    if (page.PageNumber == dstFrameNumber)
                    {
                        throw new PPFFormatException(PPFFormatErrorReason.UnexpectedPageToFrameMap, $"Unexpected identity mapping encountered in PageToFrame ({page.PageNumber} -> {dstFrameNumber})");
                    }
                    if (IsFreeFrame(page.PageNumber))
                    {
                        throw new PPFFormatException(PPFFormatErrorReason.UnexpectedFreeFrame, $"Expected frame {page.PageNumber} to be used, but it is free");
                    }

                    _metadata.PageToFrame.Remove(page.PageNumber);
                    _metadata.FreeFrames.Insert(dstFrameNumber);
                }
                finally
                {
                    _metadataLock.ReleaseWriterLock();
                }
                var buf = page.InternalBuffer;
                WriteFrame(page.PageNumber, buf, 0, FrameSize);
            }
            catch (Exception ex)
            {
                ex.SetPpf(Id);
                if (page != null)
                {
                    ex.SetPpfPage(page.PageNumber).SetPageType(page.Header.Type);
                }
                throw;
            }
        }

        /// <summary>
        /// Takes the first free number from FreeFrames; callers must hold the writer lock.
        /// </summary>
        internal uint AllocatePageNumber() => _metadata.FreeFrames.RemoveFirst();

        /// <summary>
        /// Takes pageCount numbers as at most two intervals: as many as the first free interval
        /// gives, then one contiguous interval for the rest. Example: if the first interval yields
        /// 3 of 5 pages, remainingCount is 2 and the second interval must be exactly 2 long;
        /// otherwise both taken intervals return to FreeFrames and the call throws. The caller
        /// holds the writer lock.
        /// </summary>
        private UInt32IntervalSet AllocatePageNumbers(int pageCount)
        {
            // Optimize for empty case
            if (pageCount <= 0)
            {
                return null;
            }

            var interval1 = _metadata.FreeFrames.RemoveFromFirstInterval(checked((uint) pageCount));
            if (interval1 == null)
            {
                throw new InvalidOperationException($"Failed to allocate {pageCount} pages, {_metadata.FreeFrames.GetTotalLength()} pages are free");
            }
            
            var first = interval1;
            uint remainingCount = checked((uint) pageCount - (uint)first.Length);
            if (remainingCount == 0)
            {
                return new UInt32IntervalSet(new[] {first});
            }
            var interval2 = _metadata.FreeFrames.RemoveFirstContiguousInterval(remainingCount);
            if (interval2 == null || interval2.Length != remainingCount)
            {
                // roll back
                first.Pipe(element => _metadata.FreeFrames.Insert(element)).Consume();
                interval2?.Pipe(element => _metadata.FreeFrames.Insert(element)).Consume();
                var fields = new Dictionary<string, object>
                {
                    { "Free page count", _metadata.FreeFrames.GetTotalLength() },
                    { "Free pages", _metadata.FreeFrames.ToString() },
                    { "Interval1", interval1.ToString() },
                    { "Interval2", interval2?.ToString() },
                };
                Tracer.Error($"Failed to allocate {pageCount} pages", fields, this);
                throw new InvalidOperationException($"Failed to allocate {pageCount} pages");
            }
            return new UInt32IntervalSet(new[] { first, interval2 });
        }

        #endregion

        #region PPFMain Stream Payload
        /// <summary>
        /// Rethrows earlier deferred failures, then writes a payload into newly allocated pages and
        /// returns the first page number with a task that completes when all frame writes finish.
        /// Allocation and slack accounting share one writer lock, while page building and writes
        /// run outside it. Each page is serialized into a rented frame-size buffer that its write
        /// task then owns.
        /// </summary>
        public (uint head, Task writeComplete) WritePayloadLater(IReloadablePageIO pageIO, ReadOnlySequence<byte> payload)
        {
            TaskFailureHandler.ThrowDeferredFailuresIfAny(this, nameof(WritePayloadLater));

            using (var pageGroup = new PageGroup(pageIO, _startParams.MemAllocator))
            {
                // checked makes a payload longer than int.MaxValue bytes throw OverflowException;
                // the size is set before GroupPageCount and SlackSize are read below.
                pageGroup.PayloadSize = checked((int)payload.Length);
                
                int pageCount = pageGroup.GroupPageCount;
                _metadataLock.AcquireWriterLock(ThreadingConstants.WaitInfinitely);
                UInt32IntervalSet freeIntervals;
                try
                {
                    freeIntervals = AllocatePageNumbers(pageCount);
                    _metadata.SlackSpaceBytes += pageGroup.SlackSize;
                }
                finally
                {
                    _metadataLock.ReleaseWriterLock();
                }

                var pages = pageGroup.GetPagesForPayload(payload, freeIntervals);

                // One slot per page, sized for the GroupPageCount pages that GetPagesForPayload is
                // expected to yield.
                var writeTasks = new Task[pageGroup.GroupPageCount];
                int taskIndex = 0;
                foreach (var page in pages)
                {
                    var leasedBuffer = _startParams.MemAllocator.RentArray(this.PageStoreInfo.FrameSize);
                    page.WriteTo(leasedBuffer.Instance.AsSpan());
                    page.Dispose();

                    writeTasks[taskIndex++] = WriteFrameLater(page.PageNumber, leasedBuffer, 0, this.PageStoreInfo.FrameSize);
                }

                // ReSharper disable once AssignNullToNotNullAttribute
                return (freeIntervals.First.Left, Task.WhenAll(writeTasks));
            }
        }

        /// <summary>
        /// Loads every page of the group starting at firstPageNumber. The page group is not
        /// disposed here: the returned lease disposes it when released, so the caller must dispose
        /// the lease after using the sequence.
        /// </summary>
        public ILease<ReadOnlySequence<byte>> ReadPayload(IReloadablePageIO pageIO, uint firstPageNumber)
        {
            var pageGroup = new PageGroup(pageIO, _startParams.MemAllocator);
            pageGroup.FirstPageNumber = firstPageNumber;
            pageGroup.LoadAllPages();
            return Lease.Create(pageGroup.LoadedPayload(), _ => pageGroup.Dispose());
        }

        /// <summary>
        /// Same as ReadPayload, except that loading stops at the payload size limit set on the
        /// group.
        /// </summary>
        public ILease<ReadOnlySequence<byte>> ReadLimitedPayload(IReloadablePageIO pageIO, uint firstPageNumber, int payloadSizeLimit)
        {
            var pageGroup = new PageGroup(pageIO, _startParams.MemAllocator);
            pageGroup.FirstPageNumber = firstPageNumber;
            pageGroup.PayloadSizeLimit = payloadSizeLimit;
            pageGroup.LoadUntilPayloadSizeLimit();
            return Lease.Create(pageGroup.LoadedPayload(), _ => pageGroup.Dispose());
        }

        /// <summary>
        /// Frees all pages of the group and returns how many were freed. Every page number is
        /// loaded before anything is freed, and checkPayload runs on the loaded payload first, so
        /// if it throws nothing is freed. The group's SlackSize is subtracted from the slack count.
        /// </summary>
        public int Delete(IReloadablePageIO pageIO, uint firstPageNumber, int? payloadSizeLimit = null, Action<ReadOnlySequence<byte>> checkPayload = null)
        {
            using (var pageGroup = new PageGroup(pageIO, _startParams.MemAllocator))
            {
                pageGroup.FirstPageNumber = firstPageNumber;
                if (payloadSizeLimit != null)
                {
                    pageGroup.PayloadSizeLimit = payloadSizeLimit.Value;
                    pageGroup.LoadUntilPayloadSizeLimit();
                }
                pageGroup.LoadUntilAllPageNumbersAreKnown();
                // Check again before allowing actual deallocation
                checkPayload?.Invoke(pageGroup.LoadedPayload());

                MarkPagesAsFree(pageGroup.AllPageNumbers, pageGroup.SlackSize);
                return pageGroup.AllPageNumbers.Count;
            }
        }

        /// <summary>
        /// Computes only the effective size; takes the reader lock, and WriteMetadata calls it
        /// while holding the writer lock.
        /// </summary>
        public long CalculateEffectivePPFSize()
        {
            return GetComputedStoreMetadata(0, ComputedStoreMetadata.ComputeValues.EffectivePpfSize).EffectivePpfSize;
        }

        /// <summary>
        /// Free frame count times FrameSize with overflow checked; for example, 1,000 free frames
        /// of 4,096 bytes give 4,096,000.
        /// </summary>
        public long CalculatePPFFreeSpace()
        {
            return checked(
                (long) GetComputedStoreMetadata(0, ComputedStoreMetadata.ComputeValues.NumberOfFreeFrames).NumberOfFreeFrames * FrameSize
            );
        }
        #endregion

        /// <summary>
        /// Flushes the main stream directly, without waiting for queued writes.
        /// </summary>
        public void FlushMainStream()
        {
            _ppfMainStream.Flush();
        }

        /// <summary>
        /// Waits for queued tasks, then runs the stream flush as a scheduler task keyed
        /// long.MaxValue and blocks on it, and finally rethrows deferred failures from those tasks.
        /// </summary>
        public void Flush()
        {
            _scheduler.WaitForPendingTasks();
            _scheduler.CreateTask(long.MaxValue, () =>
            {
                _ppfMainStream.Flush();
            }).Wait();
            TaskFailureHandler.ThrowDeferredFailuresIfAny(this, nameof(Flush));
        }

        /// <summary>
        /// Persists both metadata copies and, when truncate is set, computes the effective size
        /// under the same writer lock, so the size matches what was written. ReaderWriterLock lets
        /// the thread holding the writer lock take the reader lock inside
        /// CalculateEffectivePPFSize. The main stream is truncated after the lock is released.
        /// </summary>
        public void WriteMetadata(bool truncate)
        {
            long effectivePpfSize = long.MinValue;
            _metadataLock.AcquireWriterLock(ThreadingConstants.WaitInfinitely);
            try
            {
                WriteMetadata();
                if (truncate)
                {
                    effectivePpfSize = CalculateEffectivePPFSize();
                }
            }
            finally
            {
                _metadataLock.ReleaseWriterLock();
            }

            if (truncate)
            {
                _ppfMainStream.Truncate(effectivePpfSize);
            }
        }

        /// <summary>
        /// Shuts down in a fixed order: complete and wait for queued tasks, dispose the scheduler,
        /// release the main stream, then collect deferred task failures. Each step runs even if an
        /// earlier one failed, and all exceptions are gathered and thrown together at the end.
        /// </summary>
        public override void Release()
        {
            List<ExceptionDispatchInfo> exceptions = null;
            // Forward buffered writes
            try
            {
                _scheduler.CompleteAndWaitForTasks();
            }
            catch (Exception ex)
            {
                CollectionHelpers.AddToNullableList(ref exceptions, ExceptionDispatchInfo.Capture(ex));
            }
            _scheduler.Dispose();

            try
            {
                if (_ppfMainStream != null)
                {
                    Tracer.Debug($"Closing {this}", this);
                    _ppfMainStream.Release();
                    Tracer.Debug($"Closed {this}", this);
                }
            }
            catch (Exception ex)
            {
                // Stream failures are tagged with the stream's PPF id and with this object's
                // InstanceId, unless an InstanceId entry is already present.
                if (_ppfMainStream != null)
                {
                    ex.SetPpf(_ppfMainStream.Id);
                }
                if (!ex.Data.Contains(QualifiedInstanceIdFieldName))
                {
                    ex.Data[QualifiedInstanceIdFieldName] = InstanceId;
                }
                CollectionHelpers.AddToNullableList(ref exceptions, ExceptionDispatchInfo.Capture(ex));
            }
            finally
            {
                // Cleared in every case, so FrameSize and the other stream accessors fail after
                // Release.
                _ppfMainStream = null;
            }

            try
            {
                TaskFailureHandler.ThrowDeferredFailuresIfAny(this, nameof(Release));
            }
            catch (Exception ex)
            {
                CollectionHelpers.AddToNullableList(ref exceptions, ExceptionDispatchInfo.Capture(ex));
            }

            if (exceptions != null)
            {
                Tracer.Error($"Failed to close {this}", this);
                exceptions.ThrowAsSingleExceptionIfAny();
            }
        }

        #region Testing
        /// <summary>
        /// Test accessor for the main stream, with no locking.
        /// </summary>
        internal PpfMainStream Concealed_PpfMainStream => _ppfMainStream;

        /// <summary>
        /// Test accessor returning the live metadata object without taking the lock.
        /// </summary>
        internal StoreMetadata Concealed_Metadata => _metadata;

        /// <summary>
        /// Runs a test callback on the metadata under the writer lock and returns its result.
        /// </summary>
        internal T Concealed_AccessMetadataWithWriterLock<T>(Func<Ppf, StoreMetadata, T> accessMetadata)
        {
            _metadataLock.AcquireWriterLock(ThreadingConstants.WaitInfinitely);
            try
            {
                return accessMetadata(this, _metadata);
            }
            finally
            {
                _metadataLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Renders the used address space for tests: FreeFrames is inverted up to upperBound to get
        /// used ranges, and each mapped frame inside a range, taken in frame order, is printed as
        /// (frame:page), splitting the range around it. Example: used range 3..5 with page 9 mapped
        /// to frame 4 gives interval 3..3, then (4:9), then interval 5..5.
        /// </summary>
        internal string Concealed_Depict(uint upperBound = (1u << PageStoreInfo.AddressByteCount * 8) - 1)
        {
            var s = new StringBuilder();
            s.Append('{');
            using (var mappedPageNumerator = _metadata.PageToFrame.OrderBy(kvp => kvp.Value).GetEnumerator())
            {
                bool hasMappedFrameMore = mappedPageNumerator.MoveNext();
                foreach (var gap in _metadata.FreeFrames.Invert(upperBound))
                {
                    // Mapped frames at or below the range start are passed over before the range
                    // is printed.
                    while (hasMappedFrameMore && mappedPageNumerator.Current.Value <= gap.Left)
                    {
                        hasMappedFrameMore = mappedPageNumerator.MoveNext();
                    }
                    if (hasMappedFrameMore && mappedPageNumerator.Current.Value <= gap.Right)
                    {
                        uint processedLeft = gap.Left;
                        while (processedLeft <= gap.Right && hasMappedFrameMore && mappedPageNumerator.Current.Value <= gap.Right)
                        {
                            if (processedLeft < mappedPageNumerator.Current.Value)
                            {
                                s.Append(new UInt32ClosedInterval(processedLeft, mappedPageNumerator.Current.Value - 1)); // Do not use Invert() because it does not work like that for intervals
                            }
                            s.Append($"({mappedPageNumerator.Current.Value}:{mappedPageNumerator.Current.Key})");
                            processedLeft = mappedPageNumerator.Current.Value + 1;
                            hasMappedFrameMore = mappedPageNumerator.MoveNext();
                        }
                        if (processedLeft <= gap.Right)
                        {
                            s.Append(new UInt32ClosedInterval(processedLeft, gap.Right)); // Do not use Invert() because it does not work like that for intervals
                        }
                    }
                    else
                    {
                        s.Append(gap);
                    }
                }
            }

            s.Append('}');
            return s.ToString();
        }

        /// <summary>
        /// Test entry to NormalizePage that bypasses the scheduler.
        /// </summary>
        internal void Concealed_NormalizePage(Page page)
        {
            NormalizePage(page);
        }

        /// <summary>
        /// Inserts into FreeFrames without taking the metadata lock.
        /// </summary>
        internal void Concealed_MarkFrameAsFree(uint frameNumber)
        {
            _metadata.FreeFrames.Insert(frameNumber);
        }
        #endregion
    }
}
