using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.Retention;

namespace Lannoto.Store.Foundation.Providers.Common.FileCleanup
{
    /// <summary>
    /// Removes a realm's leftover files with the cleanup strategies: link solos at or before their
    /// retention cleanup cutoff, deprecated files once their successors exist, and timestamped
    /// files beyond the newest MaxNumberOfTimestampedFilesToKeep. Objects that the location keeps
    /// for a retention period are removed only once that period has passed.
    /// </summary>
    internal class RealmCleanupProvider : IRealmCleanupProvider
    {
        private readonly IStore _store;
        private readonly IRealmInfoProvider _realmInfoProvider;
        private readonly IRetentionCleanupOptions _retentionCleanupOptions;
        private readonly IObjectRetentionPolicy _objectRetentionPolicy;
        private readonly IBackupOptions _backupOptions;

        public RealmCleanupProvider(IStore store, IRealmInfoProvider realmInfoProvider,
            IRetentionCleanupOptions retentionCleanupOptions, IObjectRetentionPolicy objectRetentionPolicy,
            IBackupOptions backupOptions)
        {
            _store = store;
            _realmInfoProvider = realmInfoProvider;
            _retentionCleanupOptions = retentionCleanupOptions;
            _objectRetentionPolicy = objectRetentionPolicy;
            _backupOptions = backupOptions;
        }

        public void CleanupFiles()
        {
            var strategy = new BaseFileCleanupStrategy(
                GetTimestampedFileCleanupStrategy(),
                new RetentionFileCleanupStrategy(_store, GetTimestampedFileCleanupStrategy()),
                new DeprecatedFileCleanupStrategy(_store, _realmInfoProvider));

            DeleteFiles(strategy.GetFilesToDelete(_realmInfoProvider.ListAllFiles().ToList()).ToList());
        }

        /// <summary>
        /// True only when every file of the entity's folder was deleted.
        /// </summary>
        public bool DeleteEntityMetadataFiles(EntityIdentifier entity)
        {
            var files = _realmInfoProvider.ListEntityFiles(entity).ToList();
            var filesToDelete = new EntityMetadataCleanupStrategy(GetImmutableFileCleanupStrategy())
                .GetFilesToDelete(files).ToList();

            return DeleteFiles(filesToDelete) && filesToDelete.Count == files.Count;
        }

        /// <summary>
        /// The entity's details file, through which the realm lists it. Its link solos stay: the
        /// retention cleanup applies and then removes them.
        /// </summary>
        public bool DeleteEntityRealmFiles(EntityIdentifier entity)
        {
            return DeleteFiles(new[] { new FileMetadata(FileCategory.EntityDetails, new EntityPayload(entity)) });
        }

        private IFileCleanupStrategy GetTimestampedFileCleanupStrategy()
        {
            return new CombinedFileCleanupStrategy(
                new KeepLastNFileCleanupStrategy(_retentionCleanupOptions.MaxNumberOfTimestampedFilesToKeep),
                GetImmutableFileCleanupStrategy());
        }

        private IFileCleanupStrategy GetImmutableFileCleanupStrategy()
        {
            var retentionPeriod = _objectRetentionPolicy.RetentionPeriod;
            return retentionPeriod.HasValue
                ? new ExpiredImmutableFileCleanupStrategy(retentionPeriod.Value)
                : new CombinedFileCleanupStrategy();
        }

        /// <summary>
        /// Every store of a location is a BaseStore, whose DeleteFiles goes on past a file that
        /// fails and reports false.
        /// </summary>
        private bool DeleteFiles(IList<FileMetadata> files)
        {
            return ((BaseStore)_store).DeleteFiles(files, _backupOptions.FileLockShortTimeout);
        }
    }
}
