/*
 * RetentionContext checks its dependencies and copies the given BlockBlack list into a sorted
 * dictionary, where each entry is both key and value. That same dictionary instance is then handed
 * to every RetentionRdfLocker it creates. Both public methods need a selected realm, meaning a
 * non-empty SelectedRealmId, and throw InvalidOperationException without one.
 * GetRawDataFileIdsList lists the ids known to the tracking file's free-space records, and
 * LockRawDataFileAndGetFreeSpace opens a locker for one such id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    public class RetentionContext : IRetentionContext
    {
        private readonly RepositoryProvider repoProvider;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Keyed by the entry itself so lockers can test membership with ContainsKey; entries that
        /// compare equal collapse into one, the last assigned winning.
        /// </summary>
        private SortedDictionary<BlockBlack, BlockBlack> blackListDetails;
        private readonly string tempFolder;

        public RetentionContext(RepositoryProvider repoProvider, IList<BlockBlack> blackList, string tempFolder, ILogProvider logProvider)
        {
            if (repoProvider == null) throw new ArgumentNullException(nameof(repoProvider));
            if (blackList == null) throw new ArgumentNullException(nameof(blackList));
            // An empty string is rejected here too, with ArgumentNullException rather than
            // ArgumentException.
            if (string.IsNullOrEmpty(tempFolder)) throw new ArgumentNullException(nameof(tempFolder));
            if (logProvider == null) throw new ArgumentNullException(nameof(logProvider));

            this.repoProvider = repoProvider;
            this.tempFolder = tempFolder;
            this.logProvider = logProvider;

            ConvertBlackList(blackList);
        }

        private void ConvertBlackList(IList<BlockBlack> list)
        {
            this.blackListDetails = new SortedDictionary<BlockBlack, BlockBlack>();
            
            // An empty list still leaves an empty, non-null dictionary, so lockers can always call
            // ContainsKey on it; only the logging is skipped.
            if(list.Count == 0) 
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "blacklist is empty");
                return;
            }

            var logMessage = new StringBuilder($"logging blacklist. Entries: {list.Count}");

            foreach(var item in list)
            {
                // Each entry writes itself on its own line into one message, so the whole list is
                // traced in a single call.
                item.LogTo(logMessage.Append('\n'));
                this.blackListDetails[item] = item;
            }

            this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), logMessage.ToString());
        }

        public IRetentionRdfLocker LockRawDataFileAndGetFreeSpace(int rawDataFileId)
        {
            if (this.repoProvider.SelectedRealmId == Guid.Empty)
                throw new InvalidOperationException("No realm selected");

            // Each call builds a new locker, which takes the free-space lock and downloads the
            // database in its constructor; the caller must call ShutDown or Dispose on it.
            return new RetentionRdfLocker(rawDataFileId, this.repoProvider, this.blackListDetails, this.tempFolder, logProvider);
        }

        public IList<int> GetRawDataFileIdsList()
        {
            if (this.repoProvider.SelectedRealmId == Guid.Empty)
                throw new InvalidOperationException("No realm selected");

            // ToList materialises the ids, so the returned list does not depend on any later
            // enumeration of the tracking file.
            return repoProvider.TrackingFile.GetAllFreeSpaceIDs().ToList();
        }
    }
}
