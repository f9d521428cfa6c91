using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Kernel;
using JetBrains.Annotations;
using MoreLinq.Extensions;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    internal partial class PageGroup : IComparable<PageGroup>, IRenderableAsProperties, IDisposable
    {
        /// <summary>
        /// Maximum payload size that can be stored within a gen2 PPF.
        /// This can be changed if there's a need for bigger payloads, but it must be no more than
        /// (MaxSegmentSize * MaxGroupPageCount). The limit has to stay such that it can always be
        /// represented by three bytes in the first page header.
        /// </summary>
        public const int MaxPayloadSize = 0x3FFFFF; // ~4MB

        public readonly PageStoreInfo PageStoreInfo;

        #region Fields

        private readonly IReloadablePageIO pageIO;
        private readonly IMemAllocator<byte> memAllocator;
        [CanBeNull] private readonly Action<uint, byte[]> afterFrameRead;

        /// <summary>
        /// Maximum number of pages within this group (cached value).
        /// </summary>
        private int _maxGroupPageCount;

        /// <summary>
        /// Number of pages within this group (cached value). This is tied to the page total count and payload size; if one of those changes, this group page count changes.
        /// </summary>
        private int _groupPageCount;

        private int? _payloadSize;

        private uint? _firstPageNumber;
        private uint? _nextPageNumber;
        private string _ppfInstanceId;
        private PpfFrameKey _ppfFrameKey;

        private int? _payloadSizeLimit;
        private List<Page> _loadedPageList;
        private List<uint> _allPageNumbers;
        private int _generation;

        #endregion

        [PublicAPI]
        private PageGroup(PageStoreInfo pageStoreInfo, IMemAllocator<byte> memAllocator)
        {
            PageStoreInfo = pageStoreInfo;
            this.memAllocator = memAllocator;
        }

        /// <summary>
        /// Read pages from a vanilla PPF file.
        /// </summary>
        internal PageGroup(IReloadablePageIO pageIO, IMemAllocator<byte> memAllocator, Action<uint, byte[]> afterFrameRead)
            : this(pageIO.PageStoreInfo, memAllocator)
        {
            this.pageIO = pageIO;
            this.afterFrameRead = afterFrameRead;
        }

        /// <inheritdoc />
        public PageGroup(IReloadablePageIO pageIO, IMemAllocator<byte> memAllocator)
            : this(pageIO, memAllocator, null)
        {
        }

        /// <summary>
        /// Ceiling division: e.g. payload 10 with segment size 4 gives 3 pages; payload 0 gives 0.
        /// </summary>
        public static int CalcGroupPageCount(int payloadSize, int maxSegmentSize)
        {
            return (payloadSize + maxSegmentSize - 1) / maxSegmentSize;
        }

        /// <summary>
        /// Max PageGroup page count (when writing data).
        /// </summary>
        public int MaxGroupPageCount
        {
            [ContractAnnotation("=> notnull")]
            get
            {
                // Zero marks "not computed yet", since a computed count is at least 1 for a
                // positive segment size.
                if (_maxGroupPageCount == 0)
                {
                    _maxGroupPageCount = CalcGroupPageCount(MaxPayloadSize, PageStoreInfo.MaxSegmentSize);
                }

                return _maxGroupPageCount;
            }
        }

        /// <summary>
        /// PageGroup page count (when writing data).
        /// </summary>
        public int GroupPageCount
        {
            [ContractAnnotation("=> notnull")]
            get => _groupPageCount;

            private set
            {
                if (value < 1 || value > MaxGroupPageCount)
                {
                    throw new ArgumentOutOfRangeException($"{nameof(GroupPageCount)} is {value} but it must be between 1 and {MaxGroupPageCount}");
                }
                _groupPageCount = value;
            }
        }

        public int PayloadSize
        {
            [ContractAnnotation("=> notnull")]
            get => _payloadSize.Value;

            [ContractAnnotation("=> notnull", false)]
            set
            {
                // The size may be set once; setting the same value again is allowed, any other
                // value throws.
                if (value < 1 || value > MaxPayloadSize)
                {
                    throw new PPFFormatException(PPFFormatErrorReason.UnexpectedPayloadSize, $"Payload size is {value}, expected between 1 and {MaxPayloadSize}");
                }

                if (_payloadSize != null)
                {
                    if (_payloadSize != value)
                    {
                        throw new InvalidOperationException($"Cannot change {nameof(PayloadSize)} from {_payloadSize} to {value}");
                    }
                }
                else
                {
                    _payloadSize = value;
                    // The page count follows the payload size, and is set only on the first
                    // assignment.
                    GroupPageCount = CalcGroupPageCount(_payloadSize.Value, PageStoreInfo.MaxSegmentSize);
                }
            }
        }

        #region _gen2-public_

        /// <summary>
        /// Slack size between the last page and the frame boundary.
        /// </summary>
        public int SlackSize
        {
            get
            {
                // E.g. payload 10 with segment size 4 leaves 2 bytes in the last page, so slack is
                // 2; an exact fit gives 0.
                var lastSegmentSize = _payloadSize.GetValueOrDefault() % PageStoreInfo.MaxSegmentSize;
                return lastSegmentSize == 0 ? 0 : PageStoreInfo.MaxSegmentSize - lastSegmentSize;
            }
        }

        /// <summary>
        /// PPF-file ID; same as the PPF ID but stored in Page Info blocks as well.
        /// </summary>
        public int PpfId => PageStoreInfo.PpfId;

        public uint FirstPageNumber
        {
            [ContractAnnotation("=> notnull")]
            get => _firstPageNumber.Value;

            [ContractAnnotation("=> notnull", false)]
            set
            {
                // Setting the first page also makes it the next page to read, so loading starts
                // from it.
                if (!PageStore.IsPageNumberValidAndNotEmpty(value))
                {
                    throw new ArgumentOutOfRangeException(nameof(FirstPageNumber), value, "Invalid first page number");
                }

                if (_firstPageNumber != null)
                {
                    if (_firstPageNumber != value)
                    {
                        throw new InvalidOperationException($"Cannot change {nameof(FirstPageNumber)} from {_firstPageNumber} to {value}");
                    }
                }
                else
                {
                    _firstPageNumber = value;
                    NextPageNumber = value;
                }
            }
        }

        /// <summary>
        /// Page number of the next page to be read.
        /// May be null in case of EOF. When this is null, <see cref="NextFrameNumber"/> must also be null.
        /// </summary>
        public uint? NextPageNumber
        {
            get => _nextPageNumber;

            private set
            {
                if (value != null && !PageStore.IsPageNumberValid(value.Value))
                {
                    throw new ArgumentOutOfRangeException(nameof(NextPageNumber), value, "Invalid NextPageNumber");
                }

                // The empty page number marks the end of the chain and is stored as null, which
                // also clears the frame key.
                _nextPageNumber = value != Page.EmptyPageNumber ? value : null;
                NextFrameNumber = _nextPageNumber == null ? null : (uint?)pageIO.GetFrameNumber(_nextPageNumber.Value);
            }
        }

        /// <summary>
        /// Number of the next frame to be read.
        /// When this is null, <see cref="NextPageNumber"/> must also be null.
        /// </summary>
        public uint? NextFrameNumber
        {
            get
            {
                // The frame key can be null while a next page is known, e.g. after LoadNextPage
                // cleared it on failure, so the getter recomputes it.
                if (_ppfFrameKey == null && _nextPageNumber != null)
                {
                    NextFrameNumber = pageIO.GetFrameNumber(_nextPageNumber.Value); // try to calculate the next page number
                }

                return _ppfFrameKey?.FrameNumber;
            }

            private set
            {
                if (value != null)
                {
                    // The instance ID is captured only when the frame changes, so it matches the
                    // file the key was made for.
                    if (_ppfFrameKey?.FrameNumber != value)
                    {
                        _ppfInstanceId = pageIO.InstanceId;
                        _ppfFrameKey = new PpfFrameKey(PpfId, value.Value);
                    }
                }
                else
                {
                    _ppfInstanceId = null;
                    _ppfFrameKey = null;
                }
            }
        }

        /// <summary>
        /// Instance ID of PPF currently being read.
        /// </summary>
        public string PpfInstanceId
        {
            get
            {
                if (_ppfInstanceId == null)
                {
                    _ppfInstanceId = pageIO.InstanceId;
                }

                return _ppfInstanceId;
            }
        }

        /// <summary>
        /// PPF+frame-number key of the current position.
        /// </summary>
        public PpfFrameKey PpfFrameKey => _ppfFrameKey;

        /// <summary>
        /// Maximum number of bytes to read (min).
        /// </summary>
        public int PayloadSizeLimit
        {
            // Unset means no limit, given as 0xFFFFFF.
            [ContractAnnotation("=> notnull")]
            get => _payloadSizeLimit.GetValueOrDefault(0xFFFFFF);

            [ContractAnnotation("value:null => notnull; value: notnull => notnull")]
            set
            {
                // Like PayloadSize, the limit may be set once; repeating the same value is
                // allowed.
                if (value < 0 || value > 0xFFFFFF)
                {
                    throw new ArgumentOutOfRangeException(nameof(PayloadSizeLimit), value, "Invalid payload size limit");
                }

                if (_payloadSizeLimit != null)
                {
                    if (_payloadSizeLimit != value)
                    {
                        throw new InvalidOperationException($"Cannot change {nameof(PayloadSizeLimit)} from {_payloadSizeLimit} to {value}");
                    }
                }
                else
                {
                    _payloadSizeLimit = value;
                }
            }
        }

        /// <summary>
        /// Currently loaded number of payload bytes (total length of the segments loaded so far).
        /// </summary>
        public int PayloadSizeLoaded { get; private set; }

        private List<Page> LoadedPageList => _loadedPageList ?? (_loadedPageList = new List<Page>());

        /// <summary>
        /// Loaded pages.
        /// </summary>
        public IReadOnlyList<Page> LoadedPages => LoadedPageList;

        /// <summary>
        /// All page numbers present in the payload. This includes pages that have not been loaded yet.
        /// Returns null if page numbers are not loaded yet.
        /// </summary>
        public IReadOnlyList<uint> AllPageNumbers => _allPageNumbers;

        public int Generation => _generation;

        public override string ToString()
        {
            var buf = new StringBuilder(GetType().Name);

            if (_firstPageNumber != null)
            {
                buf.Append($" FirstPage={_firstPageNumber}");
            }

            if (_nextPageNumber != null)
            {
                buf.Append($" NextPage={NextPageNumber}");
            }

            // The frame number is shown only when it differs from the page number.
            if (NextFrameNumber != NextPageNumber)
            {
                buf.Append($" NextFrame={NextFrameNumber?.ToString() ?? "<null>"}");
            }

            buf.Append($" PPF={PpfId}");
            return buf.ToString();
        }

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            if (_firstPageNumber != null)
            {
                props[nameof(FirstPageNumber)] = _firstPageNumber;
            }

            if (_nextPageNumber != null)
            {
                props[nameof(NextPageNumber)] = _nextPageNumber;
            }

            if (NextFrameNumber != _nextPageNumber)
            {
                props[nameof(NextFrameNumber)] = NextFrameNumber;
            }

            props[nameof(PpfId)] = PpfId;

            if (_payloadSize != null)
            {
                props[nameof(PayloadSize)] = _payloadSize;
            }
        }

        /// <summary>
        /// Load at least one more page. Serialized.
        /// </summary>
        public void LoadNextPage()
        {
            // Captured before loading because loading advances them; the exception must name the
            // page and frame that failed.
            var nextPageNumber = NextPageNumber;
            var nextFrameNumber = NextFrameNumber;
            try
            {
                LoadNextPageCore();
            }
            catch (Exception ex)
            {
                if (nextPageNumber != null)
                {
                    ex.SetPpfPage(nextPageNumber.Value);
                }

                if (nextFrameNumber != null)
                {
                    ex.SetPpfFrame(nextFrameNumber.Value);
                }

                ex.SetPpf(PageStoreInfo.PpfId);

                // Clearing the frame makes AreAllPagesLoaded true once a page is loaded, so the
                // loading loops end instead of retrying.
                NextFrameNumber = null; // stop trying to read from this page group
                throw;
            }
        }

        /// <summary>
        /// Load all pages. Serialized.
        /// </summary>
        public void LoadAllPages()
        {
            while (!AreAllPagesLoaded)
            {
                LoadNextPage();
            }

            if (_payloadSize == null)
            {
                throw new InvalidOperationException("PayloadSize is not known");
            }

            // The loaded size must match the payload only when the limit did not cut loading
            // short.
            if (PayloadSizeLimit >= _payloadSize && PayloadSizeLoaded != _payloadSize)
            {
                throw new PPFFormatException(PPFFormatErrorReason.UnexpectedPayloadSize, $"PayloadSize is {_payloadSize} but {PayloadSizeLoaded} bytes were loaded");
            }
        }

        /// <summary>
        /// Load pages until the payload size limit is reached. Serialized.
        /// </summary>
        public void LoadUntilPayloadSizeLimit()
        {
            // Stops once the limit is reached, which may be mid-group; the size check then runs
            // only when the limit covers the whole payload.
            while (!AreAllPagesLoaded && PayloadSizeLoaded < PayloadSizeLimit)
            {
                LoadNextPage();
            }

            // can happen that there is no error if an exception was thrown while reading the last
            // needed blocks and then an entire successive page group was skipped

            if (_payloadSize != null && PayloadSizeLimit >= _payloadSize && PayloadSizeLoaded != _payloadSize)
            {
                throw new PPFFormatException(PPFFormatErrorReason.UnexpectedPayloadSize, $"PayloadSize is {_payloadSize} but {PayloadSizeLoaded} bytes were loaded");
            }
        }

        /// <summary>
        /// Load pages until all page numbers are known. Serialized.
        /// </summary>
        public void LoadUntilAllPageNumbersAreKnown()
        {
            // Loading stops as soon as page numbers are known, even if payload pages remain.
            while (!AreAllPagesLoaded && _allPageNumbers == null)
            {
                LoadNextPage();
            }

            if (_payloadSize == null)
            {
                throw new InvalidOperationException("PayloadSize is not known");
            }

            if (AreAllPagesLoaded && PayloadSizeLimit >= _payloadSize && PayloadSizeLoaded != _payloadSize)
            {
                throw new PPFFormatException(PPFFormatErrorReason.UnexpectedPayloadSize, $"PayloadSize is {_payloadSize} but {PayloadSizeLoaded} bytes were loaded");
            }
        }

        /// <summary>
        /// A group with no pages loaded yet is never complete, even if there is no next frame.
        /// </summary>
        public bool AreAllPagesLoaded => NextFrameNumber == null && _loadedPageList?.Any() == true;

        public int CompareTo(PageGroup other)
        {
            return PpfFrameKey.Compare(_ppfFrameKey, other?._ppfFrameKey);
        }

        #endregion

        /// <summary>
        /// Dispose this group and all contained pages.
        /// </summary>
        public void Dispose()
        {
            // Each page returns its pooled buffer; the list is dropped so a second call does
            // nothing.
            if (_loadedPageList != null)
            {
                foreach (var pg in _loadedPageList)
                {
                    pg.Dispose();
                }

                _loadedPageList = null;
            }
        }
    }
}
