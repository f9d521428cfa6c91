/*
 * Decides which deprecated files may be deleted by checking that the realm info provider already
 * holds the data that replaces them. A blacklist file is deletable once blacklist metadata exists.
 * A deprecated health continuation file is fetched from the store and read as ContinuationInfo. It
 * is deletable only if every PPF id it lists has health continuation monitor metadata. Files of
 * any other category are never selected. A failure on one file is logged and that file is kept,
 * while the loop goes on with the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.HealthMonitor;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.FileCleanup
{
    internal class DeprecatedFileCleanupStrategy : IFileCleanupStrategy
    {
        private readonly IStore store; 
        private readonly IRealmInfoProvider realmInfoProvider;
        public DeprecatedFileCleanupStrategy(IStore store, IRealmInfoProvider realmInfoProvider)
        {
            this.store = store;
            this.realmInfoProvider = realmInfoProvider;
        }
        /// <summary>
        /// Unlike the LINQ-based strategies, this one runs eagerly. The store and provider are
        /// queried for every file during the call, and the result is a filled list.
        /// </summary>
        public IEnumerable<FileMetadata> GetFilesToDelete(IEnumerable<FileMetadata> files)
        {
            var deletable = new List<FileMetadata>();
            foreach (var file in files)
            {
                try
                {
                    switch (file.Category)
                    {
                        case FileCategory.BlackList:
                            {
                                // Only whether the metadata is null matters. Its content is never
                                // inspected, and it is fetched again for each blacklist file.
                                var blacklistMeta = realmInfoProvider.GetBlackListMetadata();
                                if (blacklistMeta != null)
                                {
                                    deletable.Add(file);
                                }
                            }
                            continue;
                        case FileCategory.DeprecatedHealthContinuation:
                            {
                                using (var stream = new MemoryStream())
                                {
                                    // The whole file is read into memory before it is parsed.
                                    store.TransferFileFetch(stream,file, System.Threading.CancellationToken.None);
                                    // Writing leaves the stream at its end, so it is rewound or
                                    // the deserializer would start past the data.
                                    stream.Position = 0;
                                    var contInfo = JsonSerializerHelper.DeserializeFromStream<ContinuationInfo>(stream);
                                    var ppfIds = contInfo.AllPPFContinuationInfo.Keys;
                                    // Starting as true means a continuation listing no PPF ids
                                    // counts as migrated, and the file is deleted.
                                    bool isMigrated = true;
                                    foreach (var ppfId in ppfIds)
                                    {
                                        var ppfMeta = realmInfoProvider.GetHealthContinuationMonitorMetadata(ppfId);
                                        if (ppfMeta == null)
                                        {
                                            isMigrated = false;
                                            Tracer.Warn($"File of category {file.Category}" 
                                                        + $" for ppfId {ppfId} has not been fully migrated yet.",
                                                            caller: this);
                                            // One missing id is enough to keep the file, so the
                                            // remaining ids are not checked.
                                            break;
                                        }
                                    }
                                    if (isMigrated)
                                    {
                                        deletable.Add(file);
                                    }
                                }
                            }
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    // This catches fetch, parse and lookup errors alike. The current file is
                    // simply not added, and the loop goes on with the next one.
                    Tracer.Warn(
                        "An error occurred while selecting deprecated files to delete",
                        ex,
                        caller: this);
                }
            }
            return deletable;
        }
    }
}
