/*
 * Advances an operation's progress counter by the bytes of each block it processes, then fires the
 * progress event. Null blocks and blocks marked SameAsPreviousVersion are ignored. Zero blocks add
 * nothing when excludeZeros is set. When changed-block ranges are supplied, Open turns them into
 * an ordered array of inclusive ranges. ProcessBlock then binary-searches that array and adds only
 * the bytes where the block overlaps those ranges. With limitProgress, the event fires only when
 * progress rises by a whole tenth of a percent.
 */
namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using System.Linq;
  using Lannoto.Base;
  using Lannoto.Base.Utilities;
  using Lannoto.Contracts.Data;
  using Lannoto.Contracts.Data.DataTransfer.Dedup;
  using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
  using Lannoto.Contracts.Deduplication;
  using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
  using Lannoto.Providers.Deduplication.Contracts;
  using Lannoto.Providers.Deduplication.Operations;
  using Lannoto.Providers.Deduplication.Providers;
  using Lannoto.Common.DataTransfer.Core;

  /// <summary>
  /// This tube fires the progress event to the progress operation.
  /// </summary>
  internal class TubeFireProgress : TubeConnector
  {
    private readonly Operation operation;
    /// <summary>
    /// Keys are start offsets and values are lengths, as Open reads them. Null means every byte of
    /// each block counts.
    /// </summary>
    private readonly SortedList<long, long> cbtRanges;
    /// <summary>
    /// Built by Open, so it stays null until then, and progress falls back to whole block lengths.
    /// </summary>
    private Range[] ranges;
    private readonly bool limitProgress;
    private readonly bool excludeZeros;

    private class Range
    {
      public long StartOffset { get; private set; }

      public long EndOffset { get; private set; }

      public Range(long startOffset, long endOffset)
      {
        this.StartOffset = startOffset;
        this.EndOffset = endOffset;
      }
    }

    /// <summary>
    /// Binary search over ranges. It returns the index of the range whose inclusive bounds contain
    /// target. Otherwise it returns the bitwise complement of the first range starting after
    /// target, so a negative result means target lies in a gap or past all ranges.
    /// </summary>
    private int FindExtent(long target)
    {
      int low = 0;
      int high = this.ranges.Length - 1;
      while (low <= high)
      {
        int mid = low + ((high - low) >> 1);
        var range = this.ranges[mid];
        if (range.StartOffset < target && range.EndOffset < target)
        {
          low = mid + 1;
        }
        else if (range.StartOffset > target && range.EndOffset > target)
        {
          high = mid - 1;
        }
        else
        {
          return mid;
        }
      }

      return ~low;
    }

    /// <summary>
    /// Initializes a new instance of the FireProgressTube class.
    /// </summary>
    /// <param name="operation">The operation with the progress.</param>
    /// <param name="innerTube">The inner tube from which to fetch blocks.</param>
    public TubeFireProgress(Tube innerTube, Operation operation, SortedList<long, long> cbtRanges, bool limitProgress = false, bool excludeZeros = true)
      : base(innerTube)
    {
      this.excludeZeros = excludeZeros;
      this.limitProgress = limitProgress;
      this.operation = operation;
      this.cbtRanges = cbtRanges;
    }

    public override void Open()
    {
      base.Open();

      if (this.cbtRanges != null)
      {
        // The array is sized to all entries but filled only with valid ones, then trimmed to the
        // filled count.
        this.ranges = new Range[this.cbtRanges.Count];
        var i = 0;
        foreach (var kv in this.cbtRanges)
        {
          if (kv.Key >= 0 && kv.Value > 0)
          {
            // EndOffset is inclusive, so key 100 with length 50 becomes 100..149. Entries with a
            // negative start or a non-positive length are dropped.
            this.ranges[i++] = new Range(kv.Key, kv.Key + kv.Value - 1);
          }
        }

        Array.Resize(ref this.ranges, i);
      }
    }

    /// <summary>
    /// Last per-mille value that fired an event. Starting at -1 lets the first computed value of
    /// zero or more fire.
    /// </summary>
    private int prevPerc = -1;

    /// <summary>
    /// Fires the increment progress event.
    /// </summary>
    /// <remarks>Does not fire if this block was the same as previous version</remarks>
    /// <param name="block">The block to fire the progress for.</param>
    protected override void ProcessBlock(BlockInfo block)
    {
      if (block != null && !block.SameAsPreviousVersion)
      {
        if (!block.IsZero || !this.excludeZeros)
        {
          if (this.ranges != null)
          {
            // Inclusive last byte of the block, matching the inclusive range ends.
            var end = block.OffsetInSource + block.PlaintextLength - 1;

            int first = this.FindExtent(block.OffsetInSource);
            int last = this.FindExtent(end);
            if (first < 0)
            {
              first = ~first;
            }

            // This makes last exclusive. A gap result already points past the end, while a range
            // containing the end must itself be included. Example: with ranges 0..99 and 200..299,
            // a block at 50 with length 200 ends at 249. Here first is 0, last becomes 2, and the
            // loop adds 50 for 50..99 plus 50 for 200..249.
            if (last < 0)
            {
              last = ~last;
            }
            else
            {
              ++last;
            }

            // first equals the range count when the block starts after every range, so nothing is
            // added.
            if (first < this.ranges.Length)
            {
              for (int i = first; i < last; ++i)
              {
                var range = this.ranges[i];
                var start = range.StartOffset;
                var stop = range.EndOffset;
                // Each range is clipped to the block's bounds, so only the overlapping bytes
                // count.
                if (start < block.OffsetInSource)
                {
                  start = block.OffsetInSource;
                }

                if (stop > end)
                {
                  stop = end;
                }

                var total = stop - start + 1;
                if (total > 0)
                {
                  this.operation.Progress.Current += total;
                }
              }
            }
          }
          else
          {
            this.operation.Progress.Current += block.PlaintextLength;
          }
        }

        // This runs even when a zero block added nothing, so the event can still fire without
        // progress growing.
        if (this.limitProgress)
        {
          // Progress in tenths of a percent. For example, Current 1234 of Total 100000 gives 12,
          // and no further event fires until the value reaches 13.
          var prc = (int)((double)this.operation.Progress.Current / (double)this.operation.Progress.Total * 1000.0);
          if (prc > this.prevPerc)
          {
            this.prevPerc = prc;
            this.operation.FireProgressEvent();
          }
        }
        else
        {
          this.operation.FireProgressEvent();
        }
      }
    }
  }
}
