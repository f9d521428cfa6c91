using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.IO;
using Lannoto.Store.Foundation.PPF.Contracts;
using Lannoto.Store.Foundation.PPF.Plumbing;
using Lannoto.Common.Utils;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.Concurrency;

namespace Lannoto.Store.Foundation.PPF
{
    /// <summary>
    /// This is the main access point to the Single Folder PPF.
    /// </summary>
    public sealed class PageStore : Releasable
    {
        // Basic PPF constants
        //
        public const int DefaultFrameSize = 64 * 1024;
        public const int MetadataCopies = 2;
        /// <summary>
        /// The page number field holds 24 bits, and its all-ones value marks an empty page; valid
        /// page numbers therefore range from 0 up to and including 0xFFFFFE.
        /// </summary>
        public const uint EmptyPageNumber = 0xFFFFFF;
        public const uint MaxPageNumber = 0xFFFFFE;
        /// <summary>
        /// Accepts the empty marker, while the method below rejects it.
        /// </summary>
        public static bool IsPageNumberValid(uint pageNumber) => pageNumber <= EmptyPageNumber;
        public static bool IsPageNumberValidAndNotEmpty(uint pageNumber) => pageNumber <= MaxPageNumber;

        private readonly PpfHolder _ppfHolder;

        public PageStore(IFolderPPFPathProvider pathProvider, ISmartStreamFactory streamFactory, IPPFStreamManager ppfStreamManager, IAbortableSessionContext abortableSessionContext, IMemAllocator<byte> memAllocator, IPPFOptions ppfOptions, int ppfId, int frameSize)
        {
            var startParams = new PpfStartParams(ppfId, pathProvider, streamFactory, ppfStreamManager, abortableSessionContext, memAllocator, ppfOptions, true);
            _ppfHolder = new PpfHolder(startParams, frameSize);
        }

        public PageStore(IFolderPPFPathProvider pathProvider, ISmartStreamFactory streamFactory, IPPFStreamManager ppfStreamManager, IAbortableSessionContext abortableSessionContext, IMemAllocator<byte> memAllocator, IPPFOptions ppfOptions, int ppfId, FileAccess fileAccess, bool expandOnWrite)
        {
            var startParams = new PpfStartParams(ppfId, pathProvider, streamFactory, ppfStreamManager, abortableSessionContext, memAllocator, ppfOptions, expandOnWrite);
            _ppfHolder = new PpfHolder(startParams, fileAccess);
        }

        public string InstanceId => _ppfHolder.InstanceId;

        public ReadOnlySpan<byte> MetadataHash => _ppfHolder.MetadataHash;

        public int Id => _ppfHolder.Id;

        public int FrameSize => _ppfHolder.FrameSize;

        public long SizeOnDisk => _ppfHolder.SizeOnDisk;

        public ulong NumberOfUsedFrames => _ppfHolder.NumberOfUsedFrames;

        public long CalculateEffectivePPFSize() => _ppfHolder.CalculateEffectivePPFSize();

        public long CalculatePPFFreeSpace() => _ppfHolder.CalculatePPFFreeSpace();

        public ISchedulerTaskFactory<long> TaskFactory => _ppfHolder.TaskFactory;

        public TaskFailureHandler TaskFailureHandler => _ppfHolder.TaskFailureHandler;

        /// <summary>
        /// The write API expects to write the record in a single operation.
        /// The implementation does not block on IO - the data is passed to the PPF IO scheduler which takes ownership and returns the first page number of the sequence.
        /// Each page starts with a header that contains PageType, next page number, virtual size and payload size.
        /// Update of existing records cannot be made directly - caller needs to write data in a new location using the Write() and then perform Delete() of the old record.
        /// Writing from multiple threads or async tasks is not thread safe except for multiple Write() invocations.
        /// </summary>
        /// <param name="payload">The page sequence payload which may overflow in several pages</param>
        public (uint, System.Threading.Tasks.Task) WritePayloadLater(ReadOnlySequence<byte> payload) => _ppfHolder.WritePayloadLater(payload);

        /// <summary>
        /// The read API expects to read the full record in a single operation.
        /// The implementation for each page first looks in its cache and awaits if the page is scheduled for read, otherwise goes to disk and schedules a read.
        /// Each page starts with a header that contains PageType, next page number, virtual size and payload size.
        /// If the framesize is large enough all header information can be stored in a single page. If the payload spans across multpile pages they will be joined in virtual mode.
        /// Reading multiple pages is not possible without activating a minimum of parallelism - IO must be scheduled and allowed to proceed in parallel with managed code that consumes the results.
        /// 'pageNumber' specifies the first page that needs to be retrieved.
        /// </summary>
        public ILease<ReadOnlySequence<byte>> Retrieve(uint pageNumber) => _ppfHolder.ReadPayload(pageNumber);

        /// <summary>
        /// Copies the payload into a new array before the lease is released, because the leased
        /// buffers stop being valid once disposed.
        /// </summary>
        public byte[] RetrieveRaw(uint pageNumber)
        {
            using var lease = Retrieve(pageNumber);
            var seq = lease.Instance;
            return seq.ToArray();
        }

        /// <summary>
        /// Reads the payload only up to the given size limit.
        /// </summary>
        public ILease<ReadOnlySequence<byte>> RetrieveLimited(uint pageNumber, int payloadSizeLimit) => _ppfHolder.ReadLimitedPayload(pageNumber, payloadSizeLimit);

        public byte[] RetrieveLimitedRaw(uint pageNumber, int payloadSizeLimit)
        {
            using var lease = RetrieveLimited(pageNumber, payloadSizeLimit);
            var seq = lease.Instance;
            return seq.ToArray();
        }

        /// <summary>
        /// Adapts the array callback to sequences; passing null skips the payload check entirely,
        /// and the payload is copied to an array only when a check is supplied.
        /// </summary>
        public int Delete(uint pageNumber, int payloadSizeLimit, Action<byte[]> checkPayload)
        {
            void callbackWrapper(ReadOnlySequence<byte> payloadSequence) => checkPayload(payloadSequence.ToArray());
            return _ppfHolder.Delete(pageNumber, payloadSizeLimit, checkPayload == null ? null : (Action<ReadOnlySequence<byte>>)callbackWrapper);
        }

        public void Flush()
        {
            _ppfHolder.Flush();
        }

        public void WriteMetadata(bool truncate = false)
        {
            _ppfHolder.WriteMetadata(truncate);
        }

        internal ComputedStoreMetadata GetComputedStoreMetadata(double freeFrameFraction) => _ppfHolder.GetComputedStoreMetadata(freeFrameFraction);

        /// <summary>
        /// Exposes the holder rather than the Ppf itself, so that page users keep working across
        /// Reload.
        /// </summary>
        internal IReloadablePageIO PageIO => _ppfHolder;

        public void Reload()
        {
            _ppfHolder.Reload();
        }

        public override void Release()
        {
            _ppfHolder.Release();
        }

        #region Both for testing and diagnostics

        // The Concealed_ properties/methods are used by independent PPF manager tests where the access to PPF internals is justified
        internal Ppf Concealed_Ppf => _ppfHolder.Concealed_Ppf;

        // It is highly unlikely to use some of the methods outside tests, but it wouldn't be a snap issue if somebody used the PageStore in such a way
        internal void Concealed_FlushPPFMainStream()
        {
            _ppfHolder.FlushMainStream();
        }

        /// <summary>
        /// Data is flushed first, so the metadata written afterwards describes pages that are
        /// already on disk.
        /// </summary>
        internal void Concealed_FlushAndWriteMetadata(bool truncate = false)
        {
            Flush();
            WriteMetadata(truncate);
        }

        #endregion
        /// <summary>
        /// Wraps the Ppf so it can be replaced in place on Reload while the PageStore and its
        /// PageIO references stay the same.
        /// </summary>
        sealed class PpfHolder : Releasable, IReloadablePageIO
        {
            readonly PpfStartParams _startParams;
            Ppf _ppf;
            readonly FileAccess _fileAccess;

            public PpfHolder(PpfStartParams startParams, int frameSize)
            {
                _startParams = startParams;
                // A newly created store with an explicit frame size is always opened for read and
                // write, and reloads use the same access.
                _fileAccess = FileAccess.ReadWrite;
                _ppf = new Ppf(startParams, frameSize);
            }

            public PpfHolder(PpfStartParams startParams, FileAccess fileAccess)
            {
                _startParams = startParams;
                _fileAccess = fileAccess;
                _ppf = new Ppf(startParams, fileAccess);
            }

            public int Id => _startParams.Id;

            public PageStoreInfo PageStoreInfo => _ppf.PageStoreInfo;

            public void ReadFrame(uint frameNumber, int frameOffset, byte[] buffer, int bufferOffset, int count) => _ppf.ReadFrame(frameNumber, frameOffset, buffer, bufferOffset, count);

            public void WriteFrame(uint frameNumber, byte[] buffer, int offsetInBuffer, int count) => _ppf.WriteFrame(frameNumber, buffer, offsetInBuffer, count);

            public uint GetFrameNumber(uint pageNumber) => _ppf.GetFrameNumber(pageNumber);

            public void MarkPagesAsFree(IEnumerable<uint> pagesToFree, long slackSpaceFreed) => _ppf.MarkPagesAsFree(pagesToFree, slackSpaceFreed);

            public void OptimizePagesLater(ReadOnlySpan<uint> srcFrameNumbers) => _ppf.OptimizePagesLater(srcFrameNumbers);

            public void NormalizePageLater(uint srcFrameNumber, uint writePriorityKey) => _ppf.NormalizePageLater(srcFrameNumber, writePriorityKey);

            /// <summary>
            /// Uses a null check because _ppf becomes null after Release; the other members would
            /// throw at that point.
            /// </summary>
            public string InstanceId => _ppf?.InstanceId;

            public ReadOnlySpan<byte> MetadataHash => _ppf.MetadataHash;

            public int FrameSize => _ppf.FrameSize;

            public long SizeOnDisk => _ppf.SizeOnDisk;

            public ulong NumberOfUsedFrames => _ppf.NumberOfUsedFrames;

            public long CalculateEffectivePPFSize() => _ppf.CalculateEffectivePPFSize();

            public long CalculatePPFFreeSpace() => _ppf.CalculatePPFFreeSpace();

            public ISchedulerTaskFactory<long> TaskFactory => _ppf.TaskFactory;

            public TaskFailureHandler TaskFailureHandler => _ppf.TaskFailureHandler;

            /// <summary>
            /// Passes this holder instead of the Ppf, so later page operations go back through the
            /// instance that is currently loaded.
            /// </summary>
            public (uint, System.Threading.Tasks.Task) WritePayloadLater(ReadOnlySequence<byte> payload) => _ppf.WritePayloadLater(this, payload);

            public ILease<ReadOnlySequence<byte>> ReadPayload(uint firstPageNumber) => _ppf.ReadPayload(this, firstPageNumber);

            public ILease<ReadOnlySequence<byte>> ReadLimitedPayload(uint firstPageNumber, int payloadSizeLimit) => _ppf.ReadLimitedPayload(this, firstPageNumber, payloadSizeLimit);

            public int Delete(uint firstPageNumber, int? payloadSizeLimit, Action<ReadOnlySequence<byte>> checkPayload) => _ppf.Delete(this, firstPageNumber, payloadSizeLimit, checkPayload);

            public void FlushMainStream() => _ppf.FlushMainStream();

            public void Flush() => _ppf.Flush();

            public void WriteMetadata(bool truncate) => _ppf.WriteMetadata(truncate);

            public ComputedStoreMetadata GetComputedStoreMetadata(double freeFrameFraction) => _ppf.GetComputedStoreMetadata(freeFrameFraction, ComputedStoreMetadata.ComputeValues.All);

            /// <summary>
            /// The store info is captured before disposal, and the file is reopened with the
            /// original parameters and access mode.
            /// </summary>
            public void Reload()
            {
                Tracer.Debug($"Reloading {_ppf}", this);

                var storeInfo = _ppf.PageStoreInfo;

                Dispose();

                _ppf = new Ppf(_startParams, _fileAccess);

                var newStoreInfo = _ppf.PageStoreInfo;

                // If the reloaded file's store info differs, the reload fails; the new Ppf stays
                // in place even though the exception is thrown.
                if(!Equals(storeInfo, newStoreInfo))
                {
                    throw new InvalidOperationException($"Reloaded {_ppf} has different information");
                }
            }

            /// <summary>
            /// Setting the field to null makes a second Release harmless.
            /// </summary>
            public override void Release()
            {
                _ppf?.Release();
                _ppf = null;
            }

            public Ppf Concealed_Ppf => _ppf;
        }
    }
}
