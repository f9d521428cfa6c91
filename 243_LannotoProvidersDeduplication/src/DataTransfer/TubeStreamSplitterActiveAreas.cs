/*
 * Splits a source stream into blocks and replaces the gaps between active ranges with blank
 * blocks. changeRanges maps start offset to length, walked in key order by one enumerator. When
 * the offset lies before the next range or past the last one, a blank block covers the gap, capped
 * at 1073741824 bytes. Inside a range the base splitter reads real data, and reading stops at
 * sourceSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    /// <summary>
    /// A <see cref="TubeStreamSplitter"/> which generates blank blocks for inactive areas of the input stream/disk.
    /// </summary>
	internal class TubeStreamSplitterActiveAreas : TubeStreamSplitter
    {
        private readonly long sourceSize;
        private IEnumerator<KeyValuePair<long, long>> activeRanges;
        private bool activeRangesReady;

        public TubeStreamSplitterActiveAreas(Stream stream, string filename, long sourceSize, SortedList<long, long> changeRanges, Telemetry telemetry, BlockSizeParameters blockSizeParameters)
            : base(stream, filename, telemetry, blockSizeParameters)
        {
            this.sourceSize = sourceSize;
            this.activeRanges = changeRanges.GetEnumerator();

            MoveNextActiveRange();
        }

        private void MoveNextActiveRange()
        {
            // Becomes true once the enumerator has no more ranges.
            this.activeRangesReady = !this.activeRanges.MoveNext();

            Tracer.Info(activeRangesReady
                ? "No more active ranges"
                : $"Active range: {this.activeRanges.Current.Key,11:N0} - {this.activeRanges.Current.Key + this.activeRanges.Current.Value,11:N0} Length: {this.activeRanges.Current.Value,11:N0}", this);
        }

        protected internal override BlockInfo FetchBlock()
        {
            var originalOffset = OffsetInSource;

            try
            {
                if (OffsetInSource >= this.sourceSize)
                {
                    return null;
                }

                // Skips ranges that end at or before the offset. Example: range (100, 50) ends at
                // 150, so at offset 150 it is skipped.
                while (!this.activeRangesReady && this.activeRanges.Current.Key + this.activeRanges.Current.Value <= OffsetInSource)
                {
                    MoveNextActiveRange();
                }

                // Example: at offset 0 with the next range starting at 4096, the blank is 4096
                // bytes. With no range left, the gap runs to sourceSize, and the cap keeps the
                // length within int.
                var hole = Math.Min(((this.activeRangesReady ? this.sourceSize : this.activeRanges.Current.Key) - OffsetInSource), 1073741824L);

                if (hole > 0)
                {
                    var block = BlockInfo.CreateBlankBlock(OffsetInSource, (int)hole, true);
                    Tracer.Info($"Inactive block: {OffsetInSource,11:N0} Length: {hole,11:N0}", this);
                    // Setting OffsetInSource seeks the stream and clears the base buffer, so the
                    // next real read starts at the new offset.
                    OffsetInSource += hole;
                    return block;
                }

                // With no gap, the offset lies inside an active range, and the base splitter may
                // return a block that extends past the range end.
                return base.FetchBlock();
            }
            catch
            {
                Tracer.Error("An error occurred in the tube while reading block starting at: " + originalOffset, this);
                throw;
            }
        }
    }
}
