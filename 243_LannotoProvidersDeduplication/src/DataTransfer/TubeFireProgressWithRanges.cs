/*
 * Reports progress for changed-block-tracked backups by how far the blocks reach into a sorted
 * list of source ranges, rather than by block sizes. Each block's end offset finishes every range
 * that lies wholly behind it and counts the range it ends inside up to that offset. A block that
 * adds no coverage but differs from the previous version is tallied for the statistics traced on
 * close.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Operations;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	/// <summary>
	/// This tube has to be used only for file CBT ranged backups
	/// 
	/// It requires List of ranges sorted by startOffset (keys)
	/// 
	/// Important: Ranges must be sorted by StartOffset and non-overlapping
	/// </summary>
	internal class TubeFireProgressWithRanges : TubeConnector
	{
		private class Range
		{
			public readonly long StartOffset;
			public readonly long Length;

			public long EndOffset => StartOffset + Length;

			public Range(long startOffset, long length)
			{
				// The constructor filters out zero lengths, so in practice this rejects negative
				// offsets or lengths.
				if (startOffset < 0 || length <= 0)
				{
					throw new ArgumentOutOfRangeException();
				}

				StartOffset = startOffset;
				Length = length;
			}
		}

		private readonly Operation _operation;

		private readonly Range[] _ranges;
		private readonly long _totalSize;

		/// <summary>
		/// Index of the first range not yet fully counted; a value equal to _ranges.Length means
		/// every range is done.
		/// </summary>
		private long _currentRange;

		private long _totalDelta;
		/// <summary>
		/// Bytes of the range at _currentRange already counted, measured from its start.
		/// </summary>
		private long _currentRangeOvertaken;

		// diagnostics only
		private long _noDeltaBlockCount;
		private long _noDeltaBlockSize;

		public TubeFireProgressWithRanges(Tube innerTube, Operation operation,
			SortedList<long, long> cbtRanges)
			: base(innerTube)
		{
			_operation = operation;

			if (cbtRanges == null)
			{
				throw new ArgumentNullException(nameof(cbtRanges));
			}

			_ranges = new Range[cbtRanges.Count];

			int i = 0;
			foreach (var cbtRange in cbtRanges)
			{
				// ignore ranges of length 0
				if (cbtRange.Value != 0)
				{
					_ranges[i] = new Range(cbtRange.Key, cbtRange.Value);
					_totalSize += cbtRange.Value;
					i++;
				}
			}
			// Shrinks the array to the ranges kept, so skipped zero-length entries leave no null
			// slots.
			Array.Resize(ref _ranges, i);
		}

		protected override void ProcessBlock(BlockInfo block)

		{
			if (block == null || block.IsBlank)
			{
				return;
			}

			var newCovered = 0L;

			// Skip ranges completely covered
			while (_currentRange < _ranges.Length && _ranges[_currentRange].EndOffset <= block.NextOffsetInSource)
			{
				// Adds only the part not already counted by an earlier partial overlap. Example:
				// ranges at 100 (length 50) and 200 (length 100), with 20 bytes of the first
				// already counted; a block ending at 250 adds 30 here, then 50 below for the
				// second range.
				newCovered += _ranges[_currentRange].Length - _currentRangeOvertaken;
				_currentRange++;
				_currentRangeOvertaken = 0;
			}

			// If there is still one range to account for and the block overlaps it up to the end
			// account for the overlapping area
			if (_currentRange < _ranges.Length)
			{
				var o = block.NextOffsetInSource - _ranges[_currentRange].StartOffset;
				// o is zero or negative when the block ends before the range starts, so nothing is
				// added in that case.
				if (_currentRangeOvertaken < o)
				{
					newCovered += o - _currentRangeOvertaken;
					_currentRangeOvertaken = o;
				}
			}

			if (newCovered > 0)
			{
				_totalDelta += newCovered;
				_operation.Progress.Current = Math.Min(_operation.Progress.Current + newCovered, _operation.Progress.Total);
				_operation.FireProgressEvent();
			}
			else if (block.SameAsPreviousVersion == false)
			{
				_noDeltaBlockCount++;
				_noDeltaBlockSize += block.PlaintextLength;
			}
		}

		protected override void CloseSelf(Deadline deadline)
		{
			base.CloseSelf(deadline);
			var statistics = new Dictionary<string, object>()
			{
				{"Range count", _ranges.Length},
				{"Ranges covered", _currentRange},
				{"Total range size", _totalSize},
				{"Total covered size", _totalDelta}
			};
			
			if (_currentRangeOvertaken > 0)
			{
				statistics.Add("Partial range", _currentRangeOvertaken);
			}
			if (_noDeltaBlockCount > 0)
			{
				statistics.Add("Blocks without progress", new Dictionary<string, object>()
				{
					{"Count", _noDeltaBlockCount},
					{"Size", _noDeltaBlockSize}
				});
			}
			Tracer.Debug("Reported progress", statistics, this, nameof(CloseSelf));
		}
	}
}
