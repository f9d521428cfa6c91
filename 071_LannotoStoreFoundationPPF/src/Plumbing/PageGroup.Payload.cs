using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts.Intervals;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    internal partial class PageGroup
    {
        /// <summary>
        /// Reads the page at the next frame, checks it against the pages loaded before it and
        /// moves on to the page after it. The first page tells the payload size; a generation 2
        /// first page also lists every page number, while generation 1 pages each name the next.
        /// </summary>
        private void LoadNextPageCore()
        {
            var pageNumber = NextPageNumber ?? throw new InvalidOperationException("There is no next page to load");
            var pageIndex = LoadedPageList.Count;
            var segmentSizeLimit = Math.Max(0, PayloadSizeLimit - PayloadSizeLoaded);
            var page = new Page(NextFrameNumber.Value, pageIO, memAllocator, afterFrameRead, segmentSizeLimit);
            try
            {
                page.ValidatePageInfo(pageNumber, LoadedPageList, _payloadSize == null ? (int?)null : GroupPageCount);
            }
            catch
            {
                page.Dispose();
                throw;
            }

            LoadedPageList.Add(page);
            PayloadSizeLoaded += checked((int)page.Segment.Length);

            var header = page.Header;
            if (pageIndex == 0)
            {
                _generation = header.Generation;
                PayloadSize = checked((int)header.PayloadSize.Value);
                _allPageNumbers = header.AllPageNumbers?.ToList();
            }

            uint? next;
            if (_generation >= 2)
            {
                next = pageIndex + 1 < _allPageNumbers.Count ? _allPageNumbers[pageIndex + 1] : (uint?)null;
            }
            else
            {
                next = header.IsLastPage ? null : header.NextPageNumber;
                if (next == null)
                {
                    _allPageNumbers = LoadedPageList.Select(loaded => loaded.PageNumber).ToList();
                }
            }

            NextPageNumber = next;
        }

        /// <summary>
        /// The loaded segments in page order, as one sequence over the pages' buffers; it stays
        /// valid until the group is disposed.
        /// </summary>
        public ReadOnlySequence<byte> LoadedPayload()
        {
            var memories = LoadedPageList.SelectMany(page => EnumerateMemories(page.Segment)).Where(memory => memory.Length > 0).ToList();
            if (memories.Count == 0)
            {
                return ReadOnlySequence<byte>.Empty;
            }

            if (memories.Count == 1)
            {
                return new ReadOnlySequence<byte>(memories[0]);
            }

            var first = new PayloadSegment(memories[0], 0);
            var last = first;
            foreach (var memory in memories.Skip(1))
            {
                last = last.Append(memory);
            }

            return new ReadOnlySequence<byte>(first, 0, last, last.Memory.Length);
        }

        /// <summary>
        /// Splits a payload into generation 2 pages on the allocated page numbers: at most two
        /// runs, the first of which holds the first page.
        /// </summary>
        public IReadOnlyList<Page> GetPagesForPayload(ReadOnlySequence<byte> payload, UInt32IntervalSet pageNumbers)
        {
            var numbers = pageNumbers.ToList();
            if (numbers.Count != GroupPageCount)
            {
                throw new ArgumentException($"{numbers.Count} page numbers for {GroupPageCount} pages", nameof(pageNumbers));
            }

            var runs = pageNumbers.Intervals;
            var firstHeader = new Gen2FirstPageHeader
            {
                PageNumber = runs[0].Left,
                Quantity0 = checked((byte)runs[0].Length),
                PageNumber1 = runs.Count > 1 ? runs[1].Left : 0,
                Quantity1 = runs.Count > 1 ? checked((byte)runs[1].Length) : (byte)0,
                PayloadSize = checked((uint)payload.Length),
            };
            _firstPageNumber = firstHeader.PageNumber;
            _generation = 2;
            _allPageNumbers = numbers;

            var pages = new List<Page>(numbers.Count);
            for (var index = 0; index < numbers.Count; index++)
            {
                var offset = index * PageStoreInfo.MaxSegmentSize;
                var segmentSize = Page.GetSegmentSize(PageStoreInfo, payload, offset);
                PageHeader header = index == 0
                    ? (PageHeader)firstHeader
                    : new Gen2NonFirstPageHeader
                    {
                        PageNumber = numbers[index],
                        FirstPageNumber = firstHeader.PageNumber,
                        GroupPageOffset = checked((byte)index),
                        GroupPageCount = checked((byte)numbers.Count),
                        SegmentSize = checked((ushort)segmentSize),
                    };
                pages.Add(new Page(header, payload, offset, segmentSize, PageStoreInfo));
            }

            return pages;
        }

        private static IEnumerable<ReadOnlyMemory<byte>> EnumerateMemories(ReadOnlySequence<byte> sequence)
        {
            foreach (var memory in sequence)
            {
                yield return memory;
            }
        }

        private sealed class PayloadSegment : ReadOnlySequenceSegment<byte>
        {
            public PayloadSegment(ReadOnlyMemory<byte> memory, long runningIndex)
            {
                Memory = memory;
                RunningIndex = runningIndex;
            }

            public PayloadSegment Append(ReadOnlyMemory<byte> memory)
            {
                var next = new PayloadSegment(memory, RunningIndex + Memory.Length);
                Next = next;
                return next;
            }
        }
    }
}
