/*
 * Builds a chainable, lazy file selection and then runs archiving actions over it. ScanFolder and
 * FilterBy only extend a deferred LINQ query. The first read of Files turns that query into an
 * array and fixes the set, and after that ScanFolder and FilterBy throw. ZipAndDelete, PruneByAge,
 * PruneBySize and the Process methods all work on that same array. FileDetail.IsDeleted carries
 * state between them, so a prune after a zip skips files that were already zipped and removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.Utils.Archiving
{
    public class Archiver
    {
        public static readonly Type ClassType = typeof(Archiver);

        /// <summary>
        /// This is a deferred query, so no directory is listed until Files is first accessed.
        /// </summary>
        private IEnumerable<FileDetail> fileDetailEnumerator = Enumerable.Empty<FileDetail>();
        private IList<FileDetail> actualFiles;

        private IList<FileDetail> Files
        {
            get
            {
                if (this.actualFiles == null)
                {
                    // The query is evaluated only once, and every later action shares this
                    // snapshot, so files created on disk afterwards are not seen.
                    this.actualFiles = this.fileDetailEnumerator.ToArray();
                }

                return this.actualFiles;
            }
        }

        public Archiver ScanFolder(string folder, SearchOption searchOption = SearchOption.TopDirectoryOnly, string pattern = "*.*")
        {
            if (this.actualFiles != null)
            {
                throw new InvalidOperationException("Call this before performing actions");
            }

            var dirInfo = new DirectoryInfo(folder);
            // A missing folder is skipped without an error. The existence check runs now, but the
            // listing itself is deferred.
            if (dirInfo.Exists)
            {
                this.fileDetailEnumerator = this.fileDetailEnumerator.Concat(dirInfo.EnumerateFiles(pattern, searchOption)
                    .Select(fileInfo => new FileDetail(fileInfo, folder)));
            }

            return this;
        }

        public Archiver FilterBy(Func<FileDetail, bool> predicate)
        {
            if (this.actualFiles != null)
            {
                throw new InvalidOperationException("Call this before performing actions");
            }

            this.fileDetailEnumerator = this.fileDetailEnumerator.Where(predicate);
            return this;
        }

        public Archiver FilterByRegex(Regex regex, bool match = true)
        {
            // The regex is tested against the full path, and when match is false only the files
            // that do not match are kept.
            return this.FilterBy(fileDetail => regex.IsMatch(fileDetail.FullName) == match);
        }

        public Archiver FilterByRegex(string pattern, bool match = true, RegexOptions regexOptions = RegexOptions.None)
        {
            var regex = new Regex(pattern, regexOptions);
            return this.FilterByRegex(regex, match);
        }

        public Archiver SkipRecentFiles(DateTime threshold)
        {
            // The threshold is normalised here, at call time, so an unspecified kind throws at
            // once. Only files strictly older than the threshold are kept.
            threshold = Tools.NormaliseThreshold(threshold);
            return this.FilterBy(fileDetail => fileDetail.LastWriteTimeUtc < threshold);
        }

        public Archiver ZipAndDelete(string destinationFolder)
        {
            long sizeBefore = 0;
            long sizeAfter = 0;
            long fileCountBefore = 0;

            // Sizes and counts are gathered only when info tracing is on, so otherwise sizeBefore
            // stays zero.
            if (Tracer.IsEnabledFor(TraceLevel.Info))
            {
                foreach (FileDetail fileDetail in this.Files)
                {
                    sizeBefore += fileDetail.Length;
                    fileCountBefore++;
                }

                Tracer.Info($"Total size before zipping: {sizeBefore,15} ({StringUtilities.FormatBytesAsHumanReadable(sizeBefore)})", ClassType, nameof(this.ZipAndDelete));
                Tracer.Info($"File count:                {fileCountBefore,15}", ClassType, nameof(this.ZipAndDelete));
            }

            if (this.Files.Any())
            {
                sizeAfter = FileUtil.Zip(this.Files, destinationFolder);

                if (Tracer.IsEnabledFor(TraceLevel.Info))
                {
                    Tracer.Info($"Total size after zipping:  {sizeAfter,15} ({StringUtilities.FormatBytesAsHumanReadable(sizeAfter)})", ClassType, nameof(this.ZipAndDelete));
                    // For example, 1,000 bytes zipped down to 250 gives 0.25, which is printed
                    // with P1 as a percentage.
                    var compressionRatio = (double)sizeAfter / sizeBefore;
                    Tracer.Info($"Compression ratio:         {compressionRatio,15:P1}", ClassType, nameof(this.ZipAndDelete));
                }

                // This runs after zipping because Zip deletes each source file it stores, which
                // can leave their folders empty.
                FileUtil.DeleteEmptyDirectories(this.Files);
            }

            return this;
        }

        public Archiver PruneByAge(DateTime threshold)
        {
            // This deferred query is evaluated by both Sum and the loop, and already-deleted files
            // are excluded from both.
            var files = this.Files.Where(fileDetail => !fileDetail.IsDeleted);
            long sizeBefore = files.Sum(fileDetail => fileDetail.Length);
            Tracer.Info($"Total size before pruning: {sizeBefore,15} ({StringUtilities.FormatBytesAsHumanReadable(sizeBefore)})", ClassType, nameof(this.PruneByAge));

            long bytesZapped = 0;
            int zapCount = 0;
            foreach (FileDetail @file in files)
            {
                if (FileUtil.PruneByAge(@file, threshold))
                {
                    bytesZapped += @file.Length;
                    zapCount++;
                }
            }

            // For example, 10,000 bytes before with 3,000 bytes deleted leaves 7,000.
            long sizeAfter = sizeBefore - bytesZapped;
            Tracer.Info($"Total size after pruning:  {sizeAfter,15} ({StringUtilities.FormatBytesAsHumanReadable(sizeAfter)})", ClassType, nameof(this.PruneByAge));
            Tracer.Info($"Deleted {zapCount} files", ClassType, nameof(this.PruneByAge));

            return this;
        }

        public Archiver PruneBySize(long maxSize)
        {
            FileUtil.PruneBySize(this.Files, maxSize);
            return this;
        }

        public Archiver ProcessEach(Action<FileDetail> action)
        {
            // Deleted entries are not filtered out, so the action also sees files whose IsDeleted
            // is set.
            foreach (FileDetail @file in this.Files)
            {
                action(@file);
            }

            return this;
        }

        public Archiver ProcessAll(Action<IEnumerable<FileDetail>> action)
        {
            // The shared array itself is passed, so the action works on the same FileDetail
            // instances that later actions use.
            action(this.Files);
            return this;
        }
    }
}
