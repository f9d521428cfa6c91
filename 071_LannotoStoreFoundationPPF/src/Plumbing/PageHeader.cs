/*
 * Base for the fixed 16-byte page header: byte 0 holds the PageType, a subclass fills bytes 1 to
 * 11 through WriteCoreTo and ReadCoreFrom, and bytes 12 to 15 hold a CRC32 over the first 12.
 * WriteTo and ReadFrom both require the subclass to stop exactly at byte 12. ReadFrom verifies the
 * checksum before choosing, from the type byte, which of four subclasses to build. Validate then
 * checks the decoded header against its expected position in a page group and attaches PPF context
 * to any failure.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Foundation.PPF.Exceptions;
using Lannoto.Store.Kernel;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    internal abstract class PageHeader: IRenderableAsProperties
    {
        /// <summary>
        /// Layout is 12 bytes of type and fields followed by a 4-byte checksum.
        /// </summary>
        public const int HeaderSize = 16;
        public const int ChecksumSize = sizeof(uint); // 4

        public readonly PageType Type;
        public uint PageNumber;
        public uint? FirstPageNumber;
        public uint? NextPageNumber;
        public uint? PayloadSize;

        public abstract int Generation {get;}
        public abstract bool IsFirstPage { get; }
        public abstract bool IsLastPage { get; }

        public abstract int GetSegmentSize(int frameSize);
        protected abstract void WriteCoreTo(ref MemWriter writer);

        protected abstract void ReadCoreFrom(ref MemReader reader);

        /// <summary>
        /// Falls back to PageNumber when FirstPageNumber is null, e.g. page 9 with no first page
        /// number resolves to 9.
        /// </summary>
        public uint ResolvedFirstPageNumber => FirstPageNumber ?? PageNumber;

        protected PageHeader(PageType pageType)
        {
            Type = pageType;
        }

        private static void ThrowBufferTooShortException()=> throw new InvalidOperationException($"Buffer needs to be at least {HeaderSize} bytes long");

        private static void CheckLength(ReadOnlySpan<byte> buffer)
        {
            if(buffer.Length < HeaderSize)
                ThrowBufferTooShortException();
        }

        private static void CheckLength(Span<byte> buffer)
        {
            if(buffer.Length < HeaderSize)
                ThrowBufferTooShortException();
        }

        /// <summary>
        /// The base returns null, which RenderTo treats as nothing to render.
        /// </summary>
        public virtual UInt32IntervalSet AllPageNumbers => null;

        public void WriteTo(Span<byte> buffer)
        {
            CheckLength(buffer);
            // The writer only sees the first 16 bytes of buffer, whatever its length.
            var writer = new MemWriter(buffer.Slice(0, HeaderSize));
            writer.Write((byte)Type);
            WriteCoreTo(ref writer);
            // A subclass writing more or fewer than 11 bytes after the type byte would misplace
            // the checksum, so the position is checked before it is written.
            if(writer.Position != HeaderSize - ChecksumSize)
                throw new InvalidOperationException($"Position is {writer.Position} instead of {HeaderSize - ChecksumSize}");

            // The checksum covers bytes 0 to 11 and is written into bytes 12 to 15 by the same
            // writer.
            var checksum = CRC32Builder.ComputeChecksum(buffer.Slice(0 , HeaderSize - ChecksumSize));

            writer.Write(checksum);
        }

        public static void VerifyHash(ReadOnlySpan<byte> buffer)
        {
            CheckLength(buffer);
            // Computed over all 16 bytes, stored checksum included; the header is accepted only
            // when the result is zero.
            var crc = CRC32Builder.ComputeChecksum( buffer.Slice( 0 , HeaderSize ) );
            if(crc != 0)
                throw new  PPFFormatException(PPFFormatErrorReason.PageHeaderCorrupted, "Page header is corrupted");
        }

        public static PageHeader ReadFrom(ReadOnlySpan<byte> buffer)
        {
            VerifyHash(buffer);
            // The reader sees only the 12 non-checksum bytes, so ReadCoreFrom cannot consume the
            // checksum.
            var reader = new MemReader(buffer.Slice(0, 12));
            var type = (PageType)reader.ReadUInt8();
            PageHeader result;
            switch(type)
            {
            case PageType.Gen1_FirstPage:
                result = new Gen1FirstPageHeader();
                break;
            case PageType.Gen1_NonFirstPage:
                result = new Gen1NonFirstPageHeader();
                break;
            case PageType.Gen2_FirstPage:
                result = new Gen2FirstPageHeader();
                break;
            case PageType.Gen2_NonFirstPage:
                result = new Gen2NonFirstPageHeader();
                break;
            // Any other type byte is rejected and shown in hex, e.g. 42 appears as 2A.
            default:
                throw new NotSupportedException($"Unsupported page type {(byte)type:X2}");
            }

            result.ReadCoreFrom(ref reader);
            // As in WriteTo, the subclass must consume exactly 11 bytes after the type byte.
            if( reader.Position != HeaderSize - ChecksumSize )
                throw new InvalidOperationException($"Position is {reader.Position} instead of {HeaderSize - ChecksumSize}");

            return result;
        }

        protected virtual void ValidateCore(int? groupPageOffset, int? groupPageCount, PageStoreInfo pageStoreInfo)
        {
            // The page number must pass the store's validity test before any group checks run.
            if(!PageStore.IsPageNumberValidAndNotEmpty(PageNumber))
                throw new PPFFormatException(PPFFormatErrorReason.InvalidPageNumber, $"Invalid page number {PageNumber}");
            if(groupPageOffset != null)
            {
                // With an offset given, the header must be a first page exactly when the offset is
                // 0; with a count too, it must be last exactly when offset + 1 equals count, e.g.
                // offset 2 of 3 must be last and offset 1 of 3 must be neither.
                var expected = groupPageOffset == 0;
                if(this.IsFirstPage != expected)
                    throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Page type {Type} expected to be {(expected ? "first" : "non-first")}");
                if(groupPageCount != null)
                {
                    var expectedLast = groupPageOffset.Value + 1 == groupPageCount;
                    if(this.IsLastPage != expectedLast)
                        throw new PPFFormatException(PPFFormatErrorReason.PageGroupError, $"Page type {Type} expected to be {(expectedLast ? "last" : "non-last")}");
                }
            }
        }

        public void Validate(int? groupPageOffset, int? groupPageCount, PageStoreInfo pageStoreInfo)
        {
            // Any failure from ValidateCore, subclass overrides included, gets the PPF id, page
            // number, page type and, when set, first page number attached, then is rethrown with
            // its original stack trace.
            try
            {
                ValidateCore(groupPageOffset, groupPageCount, pageStoreInfo);
            }
            catch(Exception ex)
            {
                ex
                    .SetPpf(pageStoreInfo.PpfId)
                    .SetPpfPage(PageNumber)
                    .SetPageType(Type);
                if(FirstPageNumber.HasValue)
                    ex.SetPpfFirstPage(FirstPageNumber.Value);
                throw;
            }
        }

        /// <summary>
        /// F marks a first page and L a last page, so a single-page group shows FL and a middle
        /// page shows --.
        /// </summary>
        public override string ToString() => $"{Type} [Gen{this.Generation} {(this.IsFirstPage ? 'F' : '-')}{(this.IsLastPage ? 'L' : '-')}] Page {this.PageNumber}";

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(this.Type)] = $"{Type} [Gen{this.Generation} {(this.IsFirstPage ? 'F' : '-')}{(this.IsLastPage ? 'L' : '-')}]";
            props[nameof(this.PageNumber)] = this.PageNumber;
            if( FirstPageNumber != null )
                props[nameof(this.FirstPageNumber)] = FirstPageNumber;
            if( NextPageNumber != null )
                props[nameof(this.NextPageNumber)] = NextPageNumber;
            // Comparing a null PayloadSize yields false, so both null and zero sizes are left out.
            if( PayloadSize > 0 )
                props[nameof(this.PayloadSize)] = PayloadSize;
            if(this.AllPageNumbers != null)
                props[nameof(this.AllPageNumbers)] = this.AllPageNumbers;
        }
    }
}
