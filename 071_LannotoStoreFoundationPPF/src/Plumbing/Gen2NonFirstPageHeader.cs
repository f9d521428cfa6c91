/*
 * Header of a generation 2 page that follows the first in its group. It names the group's first
 * page, its own position and the group's page count, a reserved byte, and its segment size.
 * IsLastPage follows from the position being the final one, so no next-page link is stored; for
 * example, offset 3 of count 4 is last. ValidateCore checks these fields against the store's
 * maximum segment size and against the expected position, when given.
 */
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Kernel;
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// The generation 2 not first page header.
    /// </summary>
    internal sealed class Gen2NonFirstPageHeader : PageHeader
    {
        /// <summary>
        /// The offset inside the page group of the page.
        /// </summary>
        public byte GroupPageOffset;

        /// <summary>
        /// The count of pages inside the page group.
        /// </summary>
        public byte GroupPageCount;

        /// <summary>
        /// Reserved field.
        /// </summary>
        public byte Reserved;

        /// <summary>
        /// The size of the segment.
        /// </summary>
        public ushort SegmentSize;

        /// <summary>
        /// Initializes a new instance of the <see cref="Gen2NonFirstPageHeader"/> class.
        /// </summary>
        public Gen2NonFirstPageHeader()
            : base(PageType.Gen2_NonFirstPage) { }

        /// <inheritdoc/>
        public override int Generation => 2;

        /// <inheritdoc/>
        public override bool IsFirstPage => false;

        /// <inheritdoc/>
        public override bool IsLastPage => GroupPageOffset + 1 == GroupPageCount;

        /// <inheritdoc/>
        public override int GetSegmentSize(int frameSize) => SegmentSize;

        /// <inheritdoc/>
        protected override void WriteCoreTo(ref MemWriter writer)
        {
            // Field order must match ReadCoreFrom: two 24-bit page numbers, three bytes, then the
            // 16-bit segment size. Reserved is written back as it was read, and
            // FirstPageNumber.Value throws if unset.
            writer.WriteUInt24(PageNumber);
            writer.WriteUInt24(FirstPageNumber.Value);
            writer.Write(GroupPageOffset);
            writer.Write(GroupPageCount);
            writer.Write(Reserved);
            writer.Write(SegmentSize);
        }

        /// <inheritdoc/>
        protected override void ReadCoreFrom(ref MemReader reader)
        {
            PageNumber = reader.ReadUInt24();
            FirstPageNumber = reader.ReadUInt24();
            GroupPageOffset = reader.ReadUInt8();
            GroupPageCount = reader.ReadUInt8();
            Reserved = reader.ReadUInt8();
            SegmentSize = reader.ReadUInt16();
        }

        /// <inheritdoc/>
        /// <exception cref="PPFFormatException">Invalid page</exception>
        protected override void ValidateCore(int? groupPageOffset, int? groupPageCount, PageStoreInfo pageStoreInfo)
        {
            base.ValidateCore(groupPageOffset, groupPageCount, pageStoreInfo);

            // A non-first page must have a higher number than its group's first page, and equal
            // numbers fail too.
            if (FirstPageNumber.Value >= PageNumber) {
                throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Non-first page has page number {PageNumber} equal or smaller than first page number {FirstPageNumber}");
            }

            // Inner pages must be full, and the last page may be shorter but never larger than the
            // maximum segment size. Example: with a maximum of 500, a last page of 120 passes
            // while an inner page of 120 fails.
            if ((!IsLastPage && SegmentSize != pageStoreInfo.MaxSegmentSize) || SegmentSize > pageStoreInfo.MaxSegmentSize) {
                throw new PPFFormatException(PPFFormatErrorReason.UnexpectedSegmentSize, $"Segment size is {SegmentSize} instead of {pageStoreInfo.MaxSegmentSize}");
            }

            // Each expectation is checked only when supplied, so a caller can validate the page
            // without knowing its position. Example: an expected offset of 2 of 4 against a stored
            // 2 of 3 fails.
            if ((groupPageOffset.HasValue && GroupPageOffset != groupPageOffset.Value) || (groupPageCount.HasValue && GroupPageCount != groupPageCount.Value)) {
                throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Expected page {groupPageOffset} of {groupPageCount}, but was {GroupPageOffset} of {GroupPageCount}");
            }
        }

        /// <inheritdoc/>
        public override void RenderTo(IDictionary<string, object> props)
        {
            // Reserved is rendered too, so its raw value shows up alongside the other fields.
            base.RenderTo(props);
            props["GroupPageOffset"] = GroupPageOffset;
            props["GroupPageCount"] = GroupPageCount;
            props["Reserved"] = Reserved;
            props["SegmentSize"] = SegmentSize;
        }
    }
}
