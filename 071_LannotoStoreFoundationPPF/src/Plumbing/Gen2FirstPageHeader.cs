/*
 * Describes the header on the first page of a generation 2 page group, which records the group's
 * pages as up to two runs of consecutive page numbers plus the total payload size. WriteCoreTo and
 * ReadCoreFrom use the same field order: a three-byte page number, a one-byte count, a second
 * three-byte page number with its count, then a three-byte payload size. AllPageNumbers turns the
 * two runs into an interval set. ValidateCore checks the payload size and the run layout against
 * the page count derived from the payload size and the store's maximum segment size.
 */
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Kernel;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// The generation 2 first page header.
    /// </summary>
    internal sealed class Gen2FirstPageHeader : PageHeader
    {
        /// <summary>
        /// The number of pages at <see cref="PageHeader.PageNumber"/>.
        /// </summary>
        public byte Quantity0;

        /// <summary>
        /// The first page number of the second run.
        /// </summary>
        public uint PageNumber1;

        /// <summary>
        /// The number of pages at <see cref="PageNumber1"/>.
        /// </summary>
        public byte Quantity1;

        /// <summary>
        /// Initializes a new instance of the <see cref="Gen2FirstPageHeader"/> class.
        /// </summary>
        public Gen2FirstPageHeader()
            : base(PageType.Gen2_FirstPage) { }

        /// <inheritdoc/>
        public override int Generation => 2;

        /// <inheritdoc/>
        public override bool IsFirstPage => true;

        /// <inheritdoc/>
        public override bool IsLastPage => (Quantity0 + Quantity1) == 1;

        /// <inheritdoc/>
        public override int GetSegmentSize(int frameSize) => Math.Min(Page.GetMaxSegmentSize(frameSize), checked((int)PayloadSize.Value));

        /// <inheritdoc/>
        public override UInt32IntervalSet AllPageNumbers
        {
            get
            {
                try
                {
                    // Each run covers PageNumber to PageNumber + Quantity - 1, so PageNumber 10
                    // with Quantity0 3 gives 10..12; checked arithmetic turns a wrapped end into
                    // an exception.
                    var interval0 = new UInt32ClosedInterval(PageNumber, checked(PageNumber + Quantity0 - 1));
                    // A zero Quantity1 means there is no second run, so only the first interval
                    // goes into the set.
                    return (Quantity1 == 0)
                        ? new UInt32IntervalSet(new UInt32ClosedInterval[] { interval0 })
                        : new UInt32IntervalSet(new UInt32ClosedInterval[] { interval0, new UInt32ClosedInterval(PageNumber1, checked(PageNumber1 + Quantity1 - 1)), });
                }
                catch (Exception ex)
                {
                    // Any failure while building the runs, such as overflow, is reported as a page
                    // group format error that carries the page number and page type.
                    throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Invalid page number sequence: ({PageNumber}:{Quantity0}), ({PageNumber1}:{Quantity1})", ex).SetPpfPage(PageNumber).SetPageType(Type);
                }
            }
        }

        /// <inheritdoc/>
        protected override void WriteCoreTo(ref MemWriter writer)
        {
            // This order must match ReadCoreFrom exactly, since the fields are written back to
            // back with no tags.
            writer.WriteUInt24(PageNumber);
            writer.Write(Quantity0);
            writer.WriteUInt24(PageNumber1);
            writer.Write(Quantity1);
            writer.WriteUInt24(PayloadSize.Value);
        }

        /// <inheritdoc/>
        protected override void ReadCoreFrom(ref MemReader reader)
        {
            PageNumber = reader.ReadUInt24();
            Quantity0 = reader.ReadUInt8();
            PageNumber1 = reader.ReadUInt24();
            Quantity1 = reader.ReadUInt8();
            PayloadSize = reader.ReadUInt24();
        }

        /// <inheritdoc/>
        /// <exception cref="PPFFormatException">Invalid page</exception>
        protected override void ValidateCore(int? groupPageOffset, int? groupPageCount, PageStoreInfo pageStoreInfo)
        {
            base.ValidateCore(groupPageOffset, groupPageCount, pageStoreInfo);

            // A missing PayloadSize reads as zero here, so it fails the lower bound below.
            uint payloadSize = PayloadSize.GetValueOrDefault();
            if (payloadSize < 1 || payloadSize > 4194303u) {
                throw new PPFFormatException(PPFFormatErrorReason.UnexpectedPayloadSize, $"Invalid payload size {PayloadSize}");
            }

            // The expected page count follows from the payload size and the maximum segment size;
            // a count passed in by the caller must agree with it.
            int pageGroupCount = PageGroup.CalcGroupPageCount(checked((int)PayloadSize.Value), pageStoreInfo.MaxSegmentSize);
            if (groupPageCount.HasValue && groupPageCount.Value != pageGroupCount) {
                throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Page group count is {pageGroupCount} but expected {groupPageCount}");
            }

            // The first run must be non-empty and both runs must add up to the page count; if
            // there is a second run, it must start at a valid non-empty page number at or after
            // the end of the first, so after 10:3 the second run must start at 13 or later.
            if (Quantity0 < 1 || (Quantity0 + Quantity1) != pageGroupCount || (Quantity1 > 0 && (!PageStore.IsPageNumberValidAndNotEmpty(PageNumber1) || PageNumber1 < PageNumber + Quantity0))) {
                throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Invalid page number sequence: ({PageNumber}:{Quantity0}), ({PageNumber1}:{Quantity1}), {pageGroupCount}");
            }
        }

        /// <inheritdoc/>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["Quantity0"] = Quantity0;
            props["PageNumber1"] = PageNumber1;
            props["Quantity1"] = Quantity1;
            props["PayloadSize"] = PayloadSize;
        }
    }
}
