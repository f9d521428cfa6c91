using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Kernel;
using JetBrains.Annotations;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    internal sealed class Page : IDisposable
    {
        public const uint EmptyPageNumber = 0xFFFFFF;

        private const int HeaderSize = 16;

        public readonly PageHeader Header;

        public readonly ReadOnlySequence<byte> Segment;

        [CanBeNull]
        private ILease<byte[]> _segmentBuffer; // IMPORTANT: never modify Span contents in pooled buffers

        internal readonly PageStoreInfo _pageStoreInfo;

        /// <summary>
        /// Constructor with an explicit segment.
        /// </summary>
        public Page(PageHeader header, ReadOnlySequence<byte> segment, PageStoreInfo pageStoreInfo)
        {
            Header = header ?? throw new ArgumentNullException(nameof(header));
            Segment = segment;

            _pageStoreInfo = pageStoreInfo;
        }

        /// <summary>
        /// Constructor with a given region in a payload buffer.
        /// </summary>
        /// <param name="header">page header</param>
        /// <param name="payload">payload as a whole</param>
        /// <param name="segmentOffset">offset within the payload</param>
        /// <param name="segmentSize">segment size</param>
        /// <param name="pageStoreInfo">PPF config object</param>
        public Page(PageHeader header, ReadOnlySequence<byte> payload, int segmentOffset, int segmentSize, PageStoreInfo pageStoreInfo)
            : this(header, payload.Slice(segmentOffset, segmentSize), pageStoreInfo)
        {
        }

        public Page(PageHeader header, ReadOnlySequence<byte> payload, int payloadOffset, PageStoreInfo pageStoreInfo)
            : this(header, payload, payloadOffset, GetSegmentSize(pageStoreInfo, payload, payloadOffset), pageStoreInfo)
        {
        }

        public uint PageNumber => Header.PageNumber;

        public static int GetMaxSegmentSize(int frameSize)
        {
            // Each frame holds the leading header and its fallback copy at the end, so two header
            // sizes are taken off the frame size.
            return frameSize - 2 * HeaderSize;
        }

        public static int GetSegmentSize(PageStoreInfo pageStoreInfo, ReadOnlySequence<byte> payload, int payloadOffset)
        {
            // The segment runs to the end of the payload but never past one page's capacity;
            // checked throws if the payload is longer than int.MaxValue.
            return Math.Min(checked((int)payload.Length) - payloadOffset, pageStoreInfo.MaxSegmentSize);
        }

        #region Gen2-Specific

        /// <summary>
        /// Read a page from a vanilla PPF file. Note: this method serializes all the page buffers within a single file.
        /// </summary>
        /// <param name="frameNumber">Frame number to be read.</param>
        /// <param name="frameIO">I/O strategy for the file.</param>
        /// <param name="memAllocator">Allocator for the buffer used to read the frame.</param>
        /// <param name="afterFrameRead">Callback (optional) invoked after the frame contents are loaded.</param>
        /// <param name="segmentSizeLimit">Limit (optional) to the segment size of the page, e.g. for partially-loaded pages.</param>
        internal Page(uint frameNumber, IFrameIO frameIO, IMemAllocator<byte> memAllocator, Action<uint, byte[]> afterFrameRead, int segmentSizeLimit = int.MaxValue)
        {
            _pageStoreInfo = frameIO.PageStoreInfo;

            if (segmentSizeLimit < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(segmentSizeLimit));
            }

            // Limits above the page capacity are clamped rather than rejected, so int.MaxValue as
            // default means "whole segment".
            if (segmentSizeLimit > _pageStoreInfo.MaxSegmentSize)
            {
                segmentSizeLimit = _pageStoreInfo.MaxSegmentSize;
            }

            // A full frame is read only when the whole segment is wanted, so the trailing header
            // copy is in the buffer; otherwise only the leading header plus the limited segment is
            // read.
            var bufferNeeded = segmentSizeLimit == _pageStoreInfo.MaxSegmentSize
                ? _pageStoreInfo.FrameSize
                : HeaderSize + segmentSizeLimit;

            var segmentBuffer = memAllocator.RentArray(bufferNeeded); // IMPORTANT: never modify Span contents in pooled buffers

            var buffer = segmentBuffer.Instance;
            frameIO.ReadFrame(frameNumber, 0, buffer, 0, bufferNeeded);
            // ReSharper disable once AssignNullToNotNullAttribute
            afterFrameRead?.Invoke(frameNumber, buffer);

            // The header is parsed after the callback, so the callback sees the raw frame bytes as
            // read from the file.
            Header = ReadPageHeaderWithFallback(frameNumber, buffer, bufferNeeded, frameIO);

            var segmentSize = Header.GetSegmentSize(_pageStoreInfo.FrameSize);

            // A limit of zero loads only the header: the buffer goes back to the pool at once and
            // Segment stays empty.
            if (segmentSizeLimit > 0)
            {
                // The segment starts right after the leading header and is cut to the header's own
                // segment size and to the limit.
                Segment = new ReadOnlySequence<byte>(buffer, HeaderSize, Math.Min(segmentSize, segmentSizeLimit));
                // The page keeps the lease from here on; Dispose returns it, so Segment must not
                // be used after disposing.
                _segmentBuffer = segmentBuffer;
            }
            else
            {
                segmentBuffer.Dispose();
            }
        }

        public Page(uint frameNumber, IFrameIO frameIO, IMemAllocator<byte> memAllocator, int segmentSizeLimit = int.MaxValue)
            : this(frameNumber, frameIO, memAllocator, null, segmentSizeLimit)
        {
        }

        /// <summary>
        /// Reads the leading header; if it is corrupted, falls back to the copy in the last
        /// header-size bytes of the frame.
        /// </summary>
        internal static PageHeader ReadPageHeaderWithFallback(uint frameNumber, byte[] buffer, int bufferSize, IFrameIO frameIO)
        {
            try
            {
                return PageHeader.ReadFrom(buffer);
            }
            catch (PPFFormatException ex) when (ex.Reason == PPFFormatErrorReason.PageHeaderCorrupted)
            {
                // A full-frame buffer already holds the fallback copy, so no second read is
                // needed.
                if (bufferSize >= frameIO.PageStoreInfo.FrameSize)
                {
                    Tracer.Warn("Error while reading page header, checking the second copy", ex);
                    return PageHeader.ReadFrom(new ReadOnlySpan<byte>(buffer, frameIO.PageStoreInfo.FrameSize - HeaderSize, HeaderSize));
                }

                Tracer.Warn("Error while reading page header, reading the second copy", ex);
                // A partial buffer lacks the fallback copy, so it is read from the file over the
                // start of the buffer; the leading header bytes there are overwritten.
                frameIO.ReadFrame(frameNumber, frameIO.PageStoreInfo.FrameSize - HeaderSize, buffer, 0, HeaderSize);
                return PageHeader.ReadFrom(buffer);
            }
        }

        /// <summary>
        /// Checks that this page fits the group read so far: expected number, same generation, same
        /// first page and no repeat of an earlier page number.
        /// </summary>
        internal void ValidatePageInfo(uint pageNumber, IReadOnlyList<Page> prevPagesInGroup, int? pageCountForPayload)
        {
            try
            {
                if (pageNumber != Header.PageNumber)
                {
                    throw new PPFFormatException(PPFFormatErrorReason.PageNumberMismatch, $"Page number is {Header.PageNumber} instead of {pageNumber}");
                }

                Header.Validate(prevPagesInGroup?.Count, pageCountForPayload, _pageStoreInfo);

                if (prevPagesInGroup != null && prevPagesInGroup.Count > 0)
                {
                    var firstPage = prevPagesInGroup.First();

                    if (Header.Generation != firstPage.Header.Generation)
                    {
                        throw new PPFFormatException(PPFFormatErrorReason.PageTypeMismatch, $"Page type {Header.Type} is gen {Header.Generation} but previous pages were gen {firstPage.Header.Generation}");
                    }

                    if (Header.FirstPageNumber != firstPage.Header.PageNumber)
                    {
                        throw new PPFFormatException(PPFFormatErrorReason.FirstPageNumberMismatch, $"First page number is {Header.FirstPageNumber} instead of {firstPage.Header.PageNumber}");
                    }

                    // A repeated page number means the chain loops back on itself and would never
                    // end.
                    if (prevPagesInGroup.Any(pg => pg.Header.PageNumber == pageNumber))
                    {
                        throw new PPFFormatException(PPFFormatErrorReason.CircularPageReferences, $"Duplicate page number in group");
                    }
                }
            }
            catch (Exception ex)
            {
                // Context is attached to any exception, including one from Header.Validate, before
                // it is rethrown unchanged.
                ex.SetPpf(_pageStoreInfo.PpfId).SetPpfPage(pageNumber).SetPageType(Header.Type);

                if (Header.FirstPageNumber.HasValue)
                {
                    ex.SetPpfFirstPage(Header.FirstPageNumber.Value);
                }

                throw;
            }
        }

        /// <summary>
        /// Writes the page as one frame: the header, the segment, and a copy of the header in
        /// the frame's last bytes, which readers fall back to when the first copy is corrupted.
        /// </summary>
        public void WriteTo(Span<byte> frame)
        {
            var frameSize = _pageStoreInfo.FrameSize;
            frame.Slice(0, frameSize).Clear();
            Header.WriteTo(frame);
            Segment.CopyTo(frame.Slice(HeaderSize));
            frame.Slice(0, HeaderSize).CopyTo(frame.Slice(frameSize - HeaderSize, HeaderSize));
        }

        public byte[] InternalBuffer => _segmentBuffer?.Instance; // IMPORTANT: for testing only!

        public override string ToString()
        {
            return $"{Header}";
        }

        /// <summary>
        /// Safe to call twice: the lease is cleared after the first call.
        /// </summary>
        public void Dispose()
        {
            _segmentBuffer?.Dispose();
            _segmentBuffer = null;
        }

        #endregion
    }
}
