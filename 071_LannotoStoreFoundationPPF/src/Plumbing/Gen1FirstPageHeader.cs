/*
 * Header of the first page in a generation 1 page group: it carries the segment size, this page's
 * number, the next page's number and the total payload size, and checks them against the store's
 * limits. A missing next page is stored as 0xFFFFFF, and IsLastPage also treats that value as the
 * end of the chain.
 */
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Kernel;
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// The generation 1 first page header.
    /// </summary>
    internal sealed class Gen1FirstPageHeader : PageHeader
    {
        /// <summary>
        /// The size of the segment (in this case, the page length).
        /// </summary>
        public ushort SegmentSize;

        /// <summary>
        /// Initializes a new instance of the <see cref="Gen1FirstPageHeader"/> class.
        /// </summary>
        public Gen1FirstPageHeader()
            : base(PageType.Gen1_FirstPage) { }

        /// <inheritdoc/>
        public override int Generation => 1;

        /// <inheritdoc/>
        public override bool IsFirstPage => true;

        /// <inheritdoc/>
        public override bool IsLastPage => (NextPageNumber ?? 0xFFFFFFu) == 0xFFFFFFu;

        /// <inheritdoc/>
        public override int GetSegmentSize(int frameSize) => SegmentSize;

        /// <inheritdoc/>
        protected override void WriteCoreTo(ref MemWriter writer)
        {
            // Field order must match ReadCoreFrom: a 16-bit segment size, then three 24-bit
            // values. PayloadSize.Value throws if it was never set.
            writer.Write(SegmentSize);
            writer.WriteUInt24(PageNumber);
            writer.WriteUInt24(NextPageNumber ?? 0xFFFFFFu);
            writer.WriteUInt24(PayloadSize.Value);
        }

        /// <inheritdoc/>
        protected override void ReadCoreFrom(ref MemReader reader)
        {
            SegmentSize = reader.ReadUInt16();
            PageNumber = reader.ReadUInt24();
            NextPageNumber = reader.ReadUInt24();
            PayloadSize = reader.ReadUInt24();
        }

        /// <inheritdoc/>
        /// <exception cref="PPFFormatException">Invalid page</exception>
        protected override void ValidateCore(int? groupPageOffset, int? groupPageCount, PageStoreInfo pageStoreInfo)
        {
            base.ValidateCore(groupPageOffset, groupPageCount, pageStoreInfo);

            // A missing payload size reads as 0 here, so it is rejected along with an explicit
            // zero.
            if (PayloadSize.GetValueOrDefault() == 0) {
                throw new PPFFormatException(PPFFormatErrorReason.UnexpectedPayloadSize, $"Invalid payload size {PayloadSize}");
            }

            // Page numbers must not decrease along the chain; the end marker 0xFFFFFF always
            // passes because it is the largest 24-bit value.
            if ((NextPageNumber ?? 0xFFFFFFu) < PageNumber) {
                throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Next page number {NextPageNumber} is smaller than current page number {PageNumber}");
            }

            // Every page except the last must be filled to the store's maximum segment size.
            if (!IsLastPage && SegmentSize != pageStoreInfo.MaxSegmentSize) {
                throw new PPFFormatException(PPFFormatErrorReason.UnexpectedSegmentSize, $"Segment size is {SegmentSize} instead of {pageStoreInfo.MaxSegmentSize}");
            }
            
            // When the first page is also the last, the whole payload sits in it, so its segment
            // size must equal the payload size. Example: a payload of 300 on a single page needs a
            // SegmentSize of 300.
            if (IsLastPage && SegmentSize != PayloadSize) {
                throw new PPFFormatException(PPFFormatErrorReason.UnexpectedSegmentSize, $"Expected Payload size {PayloadSize}, but payload size was {SegmentSize}");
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
