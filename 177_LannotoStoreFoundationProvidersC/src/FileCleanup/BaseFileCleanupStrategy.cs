/*
 * Splits files into three groups by category and passes each group to its own cleanup strategy,
 * then joins what the strategies return. Blacklist and deprecated health continuation files go to
 * the deprecated strategy. Retention cutoff and link solo files go to the retention strategy.
 * Every other category counts as a normal file, and only its timestamped members reach the
 * timestamped strategy. Untimestamped normal files are therefore never selected by this class.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.FileCleanup
{

    /// <summary>
    /// Holds no state beyond the three injected strategies, so one instance can be reused across
    /// calls.
    /// </summary>
    class BaseFileCleanupStrategy : IFileCleanupStrategy
    {
        private readonly IFileCleanupStrategy _timestampedFileCleanupStrategy;
        private readonly IFileCleanupStrategy _retentionFileCleanupStrategy;
        private readonly IFileCleanupStrategy _deprecatedFileCleanupStrategy;

        public BaseFileCleanupStrategy(
            IFileCleanupStrategy timestampedFileCleanupStrategy, 
            IFileCleanupStrategy retentionFileCleanupStrategy,
            IFileCleanupStrategy deprecatedFileCleanupStrategy)
        {
            _timestampedFileCleanupStrategy = timestampedFileCleanupStrategy;
            _retentionFileCleanupStrategy = retentionFileCleanupStrategy;
            _deprecatedFileCleanupStrategy = deprecatedFileCleanupStrategy;
        }

        public IEnumerable<FileMetadata> GetFilesToDelete(IEnumerable<FileMetadata> files)
        {
            // Evaluation is deferred. No strategy is called until the caller enumerates the
            // result, and GroupBy then reads the whole input once before any group is handled.
            return
                files
                     .GroupBy(f => GetCleanupFileType(f.Category))
                     .SelectMany(
                     g =>
                     {
                         switch (g.Key)
                         {
                             case CleanupFileType.RetentionFile:
                                 return
                                 _retentionFileCleanupStrategy
                                     .GetFilesToDelete(g);

                             case CleanupFileType.DeprecatedFile:
                                 return
                                 _deprecatedFileCleanupStrategy
                                     .GetFilesToDelete(g);

                             // Only NormalFile reaches this branch. For example, a normal group
                             // holding three files, one of them untimestamped, hands just two to
                             // the timestamped strategy.
                             default:
                                 return
                                 _timestampedFileCleanupStrategy
                                     .GetFilesToDelete(
                                         g.Where(f => f.IsFileTimestamped));
                         }
                     }
                );
        }

        /// <summary>
        /// Maps each category to a group, falling back to NormalFile. A category added later is
        /// treated as normal unless it is listed here.
        /// </summary>
        private CleanupFileType GetCleanupFileType(FileCategory fileCategory)
        {
            switch (fileCategory)
            {
                case FileCategory.BlackList:
                case FileCategory.DeprecatedHealthContinuation:
                    return CleanupFileType.DeprecatedFile;
                case FileCategory.RetentionCleanupCutoff:
                case FileCategory.LinkSolo:
                    return CleanupFileType.RetentionFile;
                default:
                    return CleanupFileType.NormalFile;
            }
        }

        enum CleanupFileType
        {
            RetentionFile,
            DeprecatedFile,
            NormalFile
        }
    }
}
