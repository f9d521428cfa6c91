using System;
using System.Linq;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Ground.Providers
{
    /// <summary>
    /// Repairs the store after a backup version failed: unlinks that version's blocks, rolls the
    /// block lifespan back to the last successful version and deletes the failed version's files.
    /// </summary>
    public class FailedBackupRecoveryManager
    {
        private readonly ILocalFolderManager localFolderManager;
        private readonly ILinkSoloManager linkSoloManager;
        private readonly ILifespanManager lifespanManager;
        private readonly IStore store;
        private readonly IConfigurationProvider config;

        public FailedBackupRecoveryManager(ILocalFolderManager localFolderManager, ILinkSoloManager linkSoloManager, ILifespanManager lifespanManager, IStore store, IConfigurationProvider config)
        {
            this.localFolderManager = localFolderManager;
            this.linkSoloManager = linkSoloManager;
            this.lifespanManager = lifespanManager;
            this.store = store;
            this.config = config;
        }

        /// <summary>
        /// A null previousSuccessful means the last successful backup was a first backup, so the
        /// lifespan is emptied rather than rebuilt. lastSuccessfulMapping is read only when both
        /// timestamps have values.
        /// </summary>
        public void RecoverFromFailedBackup(FileDetails.FileMetadata failedVersionMetadata, DateTime? previousSuccessful, DateTime? lastSuccessful, MappingDatabase lastSuccessfulMapping,
            CancellationToken cancellationToken)
        {
            // The cast throws InvalidCastException when the failed version's payload is not an
            // EntityTimestampPayload.
            var payload = (EntityTimestampPayload) failedVersionMetadata.Payload;
            var entity = payload.Entity;
            
            Tracer.Info($"Performing recovery for failed version {payload.Timestamp}", this);
            
            // Fetch mapping database if not in storage provider temp folder
            var failedVersionMappingDatabasePath = this.localFolderManager.FetchMappingDatabaseIfNotFound(payload.Timestamp, cancellationToken);
            
           
            // This is the last successful backup version as stored in the @-lifespan.tsv.gz, which will not have
            // been update yet since we have not finished upload of new linksolo or failed to retrieve new boundaries
            // Checking the the failed version timestamp would fetch the @-last-backup.json
            var lastBackupVersionUtcInOffSiteLocation = this.lifespanManager.GetLastBackupVersionUtc(cancellationToken);
            
            Tracer.Info($"Lifespan updated in backup version : {(lastBackupVersionUtcInOffSiteLocation.HasValue ? lastBackupVersionUtcInOffSiteLocation.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + " - " + lastBackupVersionUtcInOffSiteLocation.Value.ToString() : "N/A")}" ,this);
            // The lifespan is rebuilt only when its recorded last version differs from
            // lastSuccessful. If they are equal, the lifespan already matches the last good state
            // and all lifespan steps below are skipped.
            var shouldUpdateLifespan = lastBackupVersionUtcInOffSiteLocation != lastSuccessful;
            Tracer.Info($"Updating Lifespan : {shouldUpdateLifespan}", this);

            // Go through each source file in the failed mapping db.
            // We'll mark all links as solo (thus unlinking blocks shared with those versions)
            // And we'll add all links as Added to Lifespan, meaning they will be added to Lifespan when closed, removing solos
            using (var failedMappingDatabase = new MappingDatabase(failedVersionMappingDatabasePath))
            {
                failedMappingDatabase.Open();
                foreach (var sourceFile in failedMappingDatabase.GetSourceFiles().ToList())
                {
                    // Only the blocks this failed version used first are unlinked, so blocks first
                    // written by earlier versions stay linked.
                    var blockInfoSources = failedMappingDatabase.ReadAllFirstUsed(sourceFile.Id, payload.Timestamp);
                    this.linkSoloManager.UnlinkBlocks(blockInfoSources, this.config, cancellationToken);

                    // Blocks in the failed mapping whose first use is neither the failed version
                    // nor previousSuccessful are re-added to the lifespan. They are added to the
                    // lifespan when it is closed.
                    if (previousSuccessful.HasValue && shouldUpdateLifespan)
                    {
                        var sourceFileBlocksNotEqualToVersion = failedMappingDatabase.ReadAllFirstUsedNotEqualToVersion(sourceFile.Id, payload.Timestamp, previousSuccessful.Value);
                        this.lifespanManager.AddBlocksToLifespan(sourceFileBlocksNotEqualToVersion, cancellationToken);
                    }
                }
            }
            
            // Together with the additions above, the lifespan is rebuilt from scratch for the last
            // successful version instead of being patched on top of state the failed run may have
            // touched.
            if (lastSuccessful.HasValue && previousSuccessful.HasValue && shouldUpdateLifespan)
            {
                Tracer.Info("Removing blocks from last successful mapping from lifespan", this);
                
                // Remove all blocks from the last successful mapping from lifespan, so we're starting fresh
                foreach (var sourceFile in lastSuccessfulMapping.GetSourceFiles().ToList())
                {
                    var blockInfoSources = lastSuccessfulMapping.ReadAllNonBlank(sourceFile.Id);
                    this.lifespanManager.RemoveBlocksFromLifespan(blockInfoSources, cancellationToken);
                }
            } else if (!previousSuccessful.HasValue && shouldUpdateLifespan)
            {
                Tracer.Info("The last successful was a first backup, lifespan can be emptied", this);
                this.lifespanManager.EmptyLifespan(cancellationToken);
            }
            
            // Runs after all unlink calls so that every solo queued by the loop above goes into
            // one upload and merge.
            this.linkSoloManager.UploadAndMergeLinkSolos();
            
            // Close and upload lifespan in last successful version shipment folder
            if (lastSuccessful.HasValue && shouldUpdateLifespan)
            {
                // The lifespan is closed under lastSuccessful, so it is stored with the last good
                // version and not with the failed one. SetupLifespan then reopens it for the next
                // backup.
                this.lifespanManager.CloseLifespan(lastSuccessful.Value);
                this.lifespanManager.UploadLifespan(cancellationToken);
                this.lifespanManager.SetupLifespan(lastSuccessful, CdpBackupType.UploadCompression, cancellationToken);
            }
            
            // Delete mapping database and metadata file in failed version shipment folder
            store.DeleteBackupVersionFiles(entity, new []{payload.Timestamp});
            
            // Recovery is complete!
        }
    }
}
