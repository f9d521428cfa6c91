/*
 * Counts what a file filtering pass discovered, included and skipped, keeps the included byte
 * ranges, and writes the counts into a property dictionary for tracing.
 */
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
    public class FilteredFileInfo : IRenderableAsProperties
    {
        /// <summary>
        /// Created empty at construction, so callers can add ranges without a null check. RenderTo
        /// does not write it out.
        /// </summary>
        public SortedDictionary<long, long> IncludedRanges = new SortedDictionary<long, long>();
        public ulong DiscoveredItems { get; set; }
        public ulong IncludedFiles { get; set; }
        public ulong IncludedFolders { get; set; }
        public ulong IncludedFilesSize { get; set; }
        public ulong IncludedSpecialFiles { get; set; }
        public ulong SkippedSparseFiles { get; set; }
        public ulong SkippedSpecialFiles { get; set; }
        public ulong SkippedEncryptedFiles { get; set; }
        public ulong SkippedCompressedFiles { get; set; }
        /// <summary>
        /// Derived totals. For example, 3 encrypted and 2 compressed skips give 5, and with 10
        /// included files and 1 sparse skip FilesMatchingFilters is 16. Special files are not
        /// counted in either total.
        /// </summary>
        public ulong SkippedEncryptedOrCompressedFiles => SkippedEncryptedFiles + SkippedCompressedFiles;
        public ulong FilesMatchingFilters => IncludedFiles + SkippedSparseFiles + SkippedEncryptedOrCompressedFiles;

        /// <summary>
        /// Virtual, so subclasses can override it. The derived totals are left out, and Add throws
        /// if any key is already present.
        /// </summary>
        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(DiscoveredItems), DiscoveredItems);
            props.Add(nameof(IncludedFiles), IncludedFiles);
            props.Add(nameof(IncludedSpecialFiles), IncludedSpecialFiles);
            props.Add(nameof(IncludedFolders), IncludedFolders);
            props.Add(nameof(IncludedFilesSize), IncludedFilesSize);
            props.Add(nameof(SkippedSparseFiles), SkippedSparseFiles);
            props.Add(nameof(SkippedSpecialFiles), SkippedSpecialFiles);
            props.Add(nameof(SkippedEncryptedFiles), SkippedEncryptedFiles);
            props.Add(nameof(SkippedCompressedFiles), SkippedCompressedFiles);
        }
    }
}
