using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Core;
using Lannoto.Store.Utils;
using System.Globalization;
using System.Text;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common.OptionSupport;
using Lannoto.Store.Contracts.OptionSupport;
using System.IO;

namespace Lannoto.Store.Ground.Providers.Retention
{
    public class InlineRetentionManager : IInlineRetention
    {
        private readonly IStore store;
        private readonly ILocalFolderManager localFolderManager;
        private readonly ILinkSoloManager linkSoloManager;
        private readonly IDataVerificationManager dataVerificationManager;
        private readonly IWorkingFolderIntegrityManager workingFolderIntegrityManager;

        public InlineRetentionManager
        (
            IStore store,
            ILocalFolderManager localFolderManager,
            ILinkSoloManager linkSoloManager,
            IDataVerificationManager dataVerificationManager,
            IWorkingFolderIntegrityManager workingFolderIntegrityManager
        )
        {
            this.store = store;
            this.localFolderManager = localFolderManager;
            this.dataVerificationManager = dataVerificationManager;
            this.linkSoloManager = linkSoloManager;
            this.workingFolderIntegrityManager = workingFolderIntegrityManager;
        }

        /// <summary>
        /// The file sits next to the version files. A fixed sample version (index 1, minimum
        /// timestamp) is used only to resolve that folder.
        /// </summary>
        private string GetRetentionUnusedBlocksPath(EntityIdentifier entity)
        {
            var metadata = new FileMetadata(
                FileCategory.Version,
                new EntityIdTimestampPayload(entity, 1, TimeUtils.MinValueUtc)
            );

            return Path.Combine(
                Path.GetDirectoryName(localFolderManager.GetFilePath(metadata)),
                "UnusedBlock.altdb");
        }

        /// <summary>
        /// Goes through all version folders under an entity and removes any version folder older than the input timestamp
        /// </summary>
        /// <param name="keepVersionList">
        /// List of backup versions to keep
        /// </param>
        /// <param name="entity">
        /// Entity identifier
        /// </param>
        /// <param name="clearLastSuccessulBackupInfo">
        /// Whether to touch the last successful backup info before inline retention starts.
        /// </param>
        /// <param name="lastSuccessfulBackupVersion">
        /// The last successful backup version where we have the data block content local to us.
        /// Any backup versions older than this is O.K. to purge/remove.
        /// </param>
        /// <param name="currentBackupVersion">
        /// The current backup version
        /// </param>
        /// <param name="cancellationToken"></param>
        public void RemoveBackupVersionsForEntity(IList<DateTime> keepVersionList,
            EntityIdentifier entity,
            bool clearLastSuccessulBackupInfo,
            DateTime lastSuccessfulBackupVersion,
            DateTime currentBackupVersion,
            CancellationToken cancellationToken)
        {
            Stopwatch sw = Stopwatch.StartNew();

            // Both checks run before anything is deleted. An empty keep list, or one without the
            // last successful version, would leave no base version to keep.
            if (keepVersionList.Count() == 0)
            {
                throw new InvalidOperationException("There are no versions to keep");
            }

            if (!keepVersionList.Contains(lastSuccessfulBackupVersion))
            {
                throw new InvalidOperationException("The last successful backup version is not in the versions to keep");
            }

            var versionsToKeepString = new StringBuilder();

            foreach (var version in keepVersionList)
            {
                versionsToKeepString.Append("\t\t\t" +
                    version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK ddd", CultureInfo.InvariantCulture));
                versionsToKeepString.AppendLine();
            }

            Tracer.Info("Versions to Keep", versionsToKeepString.ToString(), this);

            var retentionVersions = new RetentionVersions
            {
                KeepVersionList = keepVersionList
            };

            // Deletion candidates exclude the last successful version and anything newer, so
            // versions whose blocks may not be fully local are never purged. For example, with
            // versions 1, 2, 3 and 4, last successful version 3 and keep list {1, 3}, only version
            // 2 is deleted.
            retentionVersions.DeleteVersionList = store
                .GetAllVersionsForEntity(entity)
                .Select(x => ((EntityTimestampPayload)x.Payload).Timestamp)
                // we only want to purge versions older than the last successful backup
                .Where(y => y < lastSuccessfulBackupVersion)
                // filter by ones that we don't want to keep
                .Except(retentionVersions.KeepVersionList).ToList();

            Tracer.Info(retentionVersions.GetType().Name, retentionVersions, this);

            // When nothing is to be deleted, no lifespan fetch, block unlinking or upload happens
            // at all.
            if (retentionVersions.DeleteVersionList.Count > 0)
            {
                Tracer.Info("Performing inline retention as there are versions to delete", this);

                //TouchLastSuccessfulBackupInfo should happen before the deletion of VersionFolder
                if (clearLastSuccessulBackupInfo)
                {
                    workingFolderIntegrityManager.TouchLastSuccessfulBackupInfo(entity);
                }

                var unusedBlockSource = new RetentionUnusedBlocks(GetRetentionUnusedBlocksPath(entity));

                // Refetching lifespan db after every file push isn't the best thing to do here because when doing
                // afterrun maintenance this forces the block lifespan db to match the remote block lifespan db.
                // We won't know whether the last successfully backed up version is the last version that we stored
                // lifespan information about, since this info didn't get uploaded. So by specifying the last
                // successful backup version as the checkpoint of the last version we do lifespan db pushing.
                localFolderManager.FetchOrCreateLifespanDatabase(
                    CdpBackupType.Unknown,
                    lastSuccessfulBackupVersion,
                    cancellationToken,
                    currentBackupVersion);

                Tracer.Info("Deleting backup version files", this);
                store.DeleteBackupVersionFiles(entity, retentionVersions.DeleteVersionList);

                Tracer.Info("Finding blocks to unlink from entity", this);
                var metadata = new FileMetadata(
                    FileCategory.BlockIndex,
                    new EntityPayload(entity)
                );

                // Unused blocks are worked out from the kept versions only, after the deleted
                // versions' files are gone.
                unusedBlockSource.GatherUnusedBlocks(retentionVersions.KeepVersionList,
                    localFolderManager.GetFilePath(metadata));
                // The same enumerable is used for unlinking and for reporting; what it yields on
                // each pass depends on RetentionUnusedBlocks.
                var unlinkBlocksEnumerable = unusedBlockSource.GetBlocksToUnlink();

                Tracer.Info("Unlinking blocks", this);
                linkSoloManager.UnlinkBlocks(unlinkBlocksEnumerable, ConcurrencyConfig.Default.BufferDegreeOfParallelism, ConcurrencyConfig.Default.DegreeOfParallelism, cancellationToken);

                Tracer.Info("Uploading Lifespan database", this);
                // Uploaded only after unlinking, so the remote lifespan database reflects the
                // unlinked blocks.
                localFolderManager.PutLifespanDatabase(cancellationToken);

                Tracer.Info("Uploading linksolos", this);
                linkSoloManager.UploadLinkSolos();

                dataVerificationManager.UploadUnlinkedBlackBlocks(entity, unlinkBlocksEnumerable, cancellationToken);
            }

            Tracer.Info("Total Time for Inline Retention : " + StringUtilities.FormatTimeSpanAsHumanReadable(sw.Elapsed),
                this);
        }
    }
}
