/*
 * Selects files whose timestamp plus a fixed retention period is strictly earlier than the current
 * truncated UTC time. The timestamp comes from the metadata, or from the payload for link solo
 * files. Any other untimestamped file makes enumeration throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers.Common.FileCleanup
{
    public class ExpiredImmutableFileCleanupStrategy : IFileCleanupStrategy
    {
        private readonly TimeSpan _retentionPeriod;

        public ExpiredImmutableFileCleanupStrategy(
            TimeSpan retentionPeriod)
        {
            _retentionPeriod = retentionPeriod;
        }

        public IEnumerable<FileMetadata> GetFilesToDelete(
            IEnumerable<FileMetadata> files)
        {
            // This runs lazily, so a NotSupportedException surfaces when the caller enumerates the
            // result. For example, with a 7-day period, a file stamped on the 1st at 00:00 is
            // selected only once now is past the 8th at 00:00. A file exactly at that time is
            // kept.
            return files.Where(f => GetTimestamp(f) + _retentionPeriod < TimeUtils.TruncatedUtcNow);
        }

        private static DateTime GetTimestamp(FileMetadata fileMetadata)
        {
            if (fileMetadata.IsFileTimestamped)
            {
                return fileMetadata.Timestamp.Value;
            }

            if (fileMetadata.Category == FileCategory.LinkSolo)
            {
                // The cast expects an EntityIdTimestampPayload, and a link solo with another
                // payload type throws here.
                return ((Foundation.Contracts.FilePayloads.EntityIdTimestampPayload)fileMetadata.Payload).Timestamp;
            }

            throw new NotSupportedException($"File category {fileMetadata.Category} not supported");
        }
    }
}
