/*
 * Describes a backup source file: its original path, its size, an optional source path and,
 * optionally, a sorted set of changed byte ranges keyed by offset, with the length of each range
 * as its value. The constructor rejects an empty path, a size that is not positive, and a missing
 * range list when the range type is anything other than None. RenderTo adds the fields and, when
 * ranges exist, a nested dictionary holding the count, one formatted line per range and the summed
 * length.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    public class SourceDescriptor : IRenderableAsProperties
    {
        public readonly string SourcePath;
        public readonly string OriginalPath;
        public readonly long SourceSize;
        public readonly SortedList<long, long> ChangeRanges;
        public readonly ChangeRangeTypes ChangeRangeType;

        public SourceDescriptor(string originalPath,
            long sourceSize,
            ChangeRangeTypes changeRangeType,
            SortedList<long, long> changeRanges,
            string sourcePath = null)
        {
            if (string.IsNullOrEmpty(originalPath))
                throw new ArgumentNullException(nameof(originalPath));
            if (sourceSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(sourceSize));

            // Ranges may still be supplied together with type None; only the reverse combination
            // is rejected.
            if (changeRanges == null && changeRangeType != ChangeRangeTypes.None)
                throw new ArgumentException("Change range type was not specified");

            OriginalPath = originalPath;
            SourceSize = sourceSize;
            ChangeRanges = changeRanges;
            ChangeRangeType = changeRangeType;
            SourcePath = sourcePath;
        }

        /// <summary>
        /// For a file without change tracking: type None and no ranges.
        /// </summary>
        public SourceDescriptor(string originalPath, long sourceSize, string sourcePath = null)
            : this(originalPath, sourceSize, ChangeRangeTypes.None, null, sourcePath)
        {
        }

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(OriginalPath), OriginalPath);
            props.Add(nameof(SourceSize), SourceSize);
            props.Add(nameof(SourcePath), SourcePath);
            props.Add(nameof(ChangeRangeType), ChangeRangeType);
            // An empty list still renders its Count of 0 but has no Ranges or Total entries.
            if (ChangeRanges != null)
            {
                var changeRangesProps = new Dictionary<string, object>
                {
                    { "Count", ChangeRanges.Count }
                };
                long totalLength = 0;
                if (ChangeRanges.Count > 0)
                {
                    var lines = new Dictionary<string, object>();
                    foreach (var cr in ChangeRanges)
                    {
                        // Each line key runs from the range start to the start plus its length;
                        // for example, offset 4096 with length 1024 gives 4096..5120, with both
                        // numbers right-aligned to 14 characters. Keys start with the unique
                        // SortedList offset, so Add never meets a duplicate.
                        lines.Add(string.Format("{0,14:D}..{1,14:D}", cr.Key, cr.Key + cr.Value), 
                            ByteQuantityFormatter.ApplyTabular($"{cr.Value,14:D} {cr.Value, 11:?iB}"));
                        totalLength += cr.Value;
                    }
                    changeRangesProps.Add("Ranges", lines);
                    changeRangesProps.Add("Total", ByteQuantityFormatter.ApplyTabular($"{totalLength,14:D} {totalLength,11:?iB}"));
                }
                props[nameof(ChangeRanges)] = changeRangesProps;
            }
        }
    }
}
