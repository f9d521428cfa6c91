/*
 * Header of a generation 1 page that follows the first in its group, linking forward to the next
 * page and back to the group's first page. It stores the same fields as the first-page header,
 * except that the first page number takes the place of the payload size.
 */
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Kernel;
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// The Generation 1 not first page header.
    /// </summary>
    internal sealed class Gen1NonFirstPageHeader : PageHeader
    {
        /// <summary>
        /// The size of the segment (usually currently the size of the frame).
        /// </summary>
        public ushort SegmentSize;

        /// <summary>
        /// Initializes a new instance of the <see cref="Gen1NonFirstPageHeader"/> class.
        /// </summary>
        public Gen1NonFirstPageHeader()
            : base(PageType.Gen1_NonFirstPage) { }

        /// <inheritdoc/>
        public override int Generation => 1;

        /// <inheritdoc/>
        public override bool IsFirstPage => false;

        /// <inheritdoc/>
        public override bool IsLastPage => (NextPageNumber ?? 0xFFFFFFu) == 0xFFFFFFu;

        /// <inheritdoc/>
        public override int GetSegmentSize(int frameSize) => SegmentSize;

        /// <inheritdoc/>
        protected override void WriteCoreTo(ref MemWriter writer)
        {
            writer.Write(SegmentSize);
            writer.WriteUInt24(PageNumber);
            writer.WriteUInt24(NextPageNumber ?? 0xFFFFFFu);
            // Same field order as ReadCoreFrom. FirstPageNumber.Value throws if it was not set,
            // and a null NextPageNumber is written as the end marker 0xFFFFFF.
            writer.WriteUInt24(FirstPageNumber.Value);
        }

        /// <inheritdoc/>
        protected override void ReadCoreFrom(ref MemReader reader)
        {
            SegmentSize = reader.ReadUInt16();
            PageNumber = reader.ReadUInt24();
            NextPageNumber = reader.ReadUInt24();
            FirstPageNumber = reader.ReadUInt24();
        }

        /// <inheritdoc/>
        /// <exception cref="PPFFormatException">Invalid page</exception>
        protected override void ValidateCore(int? groupPageOffset, int? groupPageCount, PageStoreInfo pageStoreInfo)
        {
            base.ValidateCore(groupPageOffset, groupPageCount, pageStoreInfo);

            // A non-first page must come after its group's first page, and equal numbers are
            // rejected too. Example: with first page 7, this page fails as 7 and passes as 8.
            if (FirstPageNumber.Value >= PageNumber) {
                throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Non-first page has page number {PageNumber} equal or smaller than first page number {FirstPageNumber}");
            }

            // The chain may only move forward; the end marker compares as the largest value and
            // always passes.
            if ((NextPageNumber ?? 0xFFFFFFu) < PageNumber) {
                throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Next page number {NextPageNumber} is smaller than current page number {PageNumber}");
            }

            // Only the last page may hold a short segment. Its size is not checked here, since
            // this header carries no payload size.
            if (!IsLastPage && SegmentSize != pageStoreInfo.MaxSegmentSize) {
                throw new PPFFormatException(PPFFormatErrorReason.UnexpectedSegmentSize, $"Segment size is {SegmentSize} instead of {pageStoreInfo.MaxSegmentSize}");
            }
        }

        /// <inheritdoc/>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["SegmentSize"] = SegmentSize;
        }
    }
}
