/*
 * Keeps one LinkSolo database for each raw data file id, for a single backup version and entity.
 * Block links and unlinks are recorded into these databases, and each database is later folded
 * into its LinkMerged file. Initialise must run first, because database creation and the upload
 * step both read the entity and version it stores. LinkBlock and UnlinkBlock create a database the
 * first time an id is used, then queue work on its DbManager; Commit and CommitAll commit and
 * reopen transactions, while CloseAll and Release stop the databases. UploadAndMergeLinkSolos
 * closes everything, appends each LinkSolo file to its LinkMerged file, then starts again with an
 * empty set.
 */
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.IO;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading;

namespace Lannoto.Store.Foundation.Providers
{
    public class FolderLinkSoloManager : Releasable, ILinkSoloManager
    {
        /// <summary>
        /// Static, so database creation is serialised across every manager instance in the process,
        /// not only within this one.
        /// </summary>
        private static readonly object LinkSoloCreationLock = new object();

        /// <summary>
        /// Keyed by raw data file id; entries are added only in Create, and the whole map is
        /// replaced after an upload or set to null by Release.
        /// </summary>
        private ConcurrentDictionary<long, DbManager<LinkSolo>> linkSoloDbManager;

        private IConfigurationProvider ConfigurationProvider;

        private IRealmPathProvider localFolderPathProvider;

        private EntityIdentifier Entity;

        private DateTime BackupVersionTime;

        private FolderStore Store;

        private Action ActionWhenUploading;

        private CancellationToken CancellationToken;

        public long TotalDeletedBlocksSize
        {
            // Always reports zero; this manager keeps no count of deleted block sizes.
            get { return 0; }
        }

        public FolderLinkSoloManager(IConfigurationProvider configurationProvider, 
            IRealmPathProvider realmPathProvider,
            FolderStore store)
        {
            this.ConfigurationProvider = configurationProvider;
            this.linkSoloDbManager = new ConcurrentDictionary<long, DbManager<LinkSolo>>();
            this.localFolderPathProvider = realmPathProvider;
            this.Store = store;
        }

        /// <summary>
        /// Stores the version, entity, upload callback and cancellation token, which Create,
        /// MergeLinkSoloToLinkMerged and UploadAndMergeLinkSolos read later, so call this before
        /// linking any block.
        /// </summary>
        public void Initialise(DateTime versionTimestamp, EntityIdentifier entity, Action actionWhenUploading, CancellationToken cancellationToken)
        {
            this.Entity = entity;
            this.BackupVersionTime = versionTimestamp;
            this.ActionWhenUploading = actionWhenUploading;
            this.CancellationToken = cancellationToken;
        }

        public void Commit(int id)
        {
            if (linkSoloDbManager[id] != null)
            {
                // The commit and the new BeginTransaction run together in one queued call, so the
                // database again has an open transaction for the link work that follows.
                linkSoloDbManager[id].InvokeLater(db =>
                {
                    db.CommitTransaction(true);
                    db.BeginTransaction();
                }, this.ConfigurationProvider.DbQueryTimeout);
            }
            else
            {
                throw new InvalidOperationException("Link Solo was not initialised.");
            }
        }

        public void CommitAll()
        {
            foreach (var kvp in this.linkSoloDbManager)
            {
                // Managers stored as null are skipped silently here, whereas Commit throws for
                // them.
                if (kvp.Value != null)
                {
                    kvp.Value.InvokeLater(db =>
                    {
                        db.CommitTransaction(true);
                        db.BeginTransaction();
                    }, this.ConfigurationProvider.DbCloseTimeout);
                }
            }
        }

        private void Create(long id)
        {

            // The id is checked again inside the lock because callers test ContainsKey without
            // holding it; if two threads link blocks of the same new raw data file, only one
            // DbManager is built and the other thread just logs.
            lock (LinkSoloCreationLock)
            {
                if (!this.linkSoloDbManager.ContainsKey(id))
                {
                    Tracer.Info($"Creating LinkSolo for backup version time :" +
                        $" {this.BackupVersionTime.ToString("yyyy\'-\'MM\'-\'dd\'T\'HH\':\'mm\':\'ssK")}" +
                        $" with id {id}", this, nameof(Create));

                    // The id is narrowed to int for the payload; UploadAndMergeLinkSolos builds
                    // the same payload, so both resolve the same local path.
                    EntityIdPayload idPayload = new EntityIdPayload(this.Entity, (int)id);
                    FileMetadata fileMetadata = new FileMetadata(FileCategory.LinkSolo, idPayload);

                    var linkSoloLocalPath = this.localFolderPathProvider.GetFilePath(fileMetadata);

                    var dbManager = new DbManager<LinkSolo>(path =>
                    {
                        return new LinkSolo(path);
                    });

                    this.linkSoloDbManager.TryAdd(id, dbManager);

                    // The startup callback opens or creates the file, begins the first
                    // transaction, and stamps the backup version and encoded entity before any
                    // link work is queued.
                    this.linkSoloDbManager[id].Start(String.Format("LinkSoloDB{0}", id), linkSoloLocalPath, this.ConfigurationProvider.BufferDegreeOfParallelism, db =>
                    {
                        db.Open(FileMode.OpenOrCreate);
                        db.BeginTransaction();
                        db.SetBackupVersion(this.BackupVersionTime);
                        db.SetBackupEntityInfoKvp(PropertyEncoder.Encode(this.Entity));
                    }, this.ConfigurationProvider.DbQueryTimeout);
                }
                else
                {
                    Tracer.Info($"LinkSolo with id {id} already created.", this, nameof(Create));
                }
            }
        }

        public void LinkBlock(BlockInfo block)
        {
            // The block's location must be a FolderBlockLocation, or the cast throws; its raw data
            // file id chooses which LinkSolo database receives the link.
            int rawDataFileId = ((FolderBlockLocation)block.SharedBlock.Location).RawDataFileId;
            if (!this.linkSoloDbManager.ContainsKey(rawDataFileId))
            {
                this.Create(rawDataFileId);
            }

            // The work is queued with the block's own processing deadline as its timeout.
            this.linkSoloDbManager[rawDataFileId].InvokeLater(
                db =>
                {
                    db.LinkBlock(block);
                }, block.ProcessingDeadline);
        }

        public UnlinkBlockResult UnlinkBlock(BlockInfo block, CancellationToken cancellationToken)
        {
            int rawDataFileId = ((FolderBlockLocation)block.SharedBlock.Location).RawDataFileId;
            if (!this.linkSoloDbManager.ContainsKey(rawDataFileId))
            {
                this.Create(rawDataFileId);
            }

            this.linkSoloDbManager[rawDataFileId].InvokeLater(
                db =>
                {
                    db.UnlinkBlock(block);
                }, block.ProcessingDeadline);

            // Always tells the caller to keep processing; the unlink is only queued here, not
            // awaited.
            return UnlinkBlockResult.ContinueProcessing;
        }

        public void Close(int id)
        {
            if (linkSoloDbManager[id] != null)
            {
                // Stopping commits the last open transaction without beginning a new one.
                linkSoloDbManager[id].Stop(db => { db.CommitTransaction(true); }, this.ConfigurationProvider.DbCloseTimeout);
            }
            else
            {
                throw new InvalidOperationException("Link Solo was not initialised.");
            }
        }

        public void CloseAll()
        {
            foreach (var kvp in this.linkSoloDbManager)
            {
                // Only started managers are stopped, so calling this again after everything has
                // stopped does no further work.
                if (kvp.Value != null && kvp.Value.IsStarted)
                {
                    kvp.Value.Stop(db => { db.CommitTransaction(true); }, this.ConfigurationProvider.DbCloseTimeout);
                }
            }
        }
        /// <summary>
        /// Appends one LinkSolo file as a new record of the LinkMerged file for the same entity and
        /// id, running the upload callback once the LinkMerged lock is held, then makes sure the
        /// store tracks that LinkMerged file.
        /// </summary>
        internal void MergeLinkSoloToLinkMerged(IConfigurationProvider configurationProvider, string workingLinkSoloDbPath, DateTime backupVersion, FileMetadata linkSoloMetadata)
        {
            LinkMerged linkMerged = new LinkMerged(this.Store, (EntityIdPayload)linkSoloMetadata.Payload, configurationProvider);
            linkMerged.AddLinkSolo(workingLinkSoloDbPath, backupVersion, this.ActionWhenUploading);

            FileMetadata linkmergedMetadata = new FileMetadata(FileCategory.LinkMerged, linkSoloMetadata.Payload);
            this.Store.EnsureMetadataIsTracked(linkmergedMetadata);
        }



        public void UploadAndMergeLinkSolos()
        {
            if (this.Entity == null)
            {
                throw new InvalidOperationException("Link Solo Manager not Initialised");
            }

            // Every database is stopped with a final commit first, so each LinkSolo file on disk
            // is complete before it is read and compressed.
            this.CloseAll();

            foreach (var kvp in this.linkSoloDbManager)
            {
                // Cancellation is checked once per LinkSolo; if it fires between merges, the
                // earlier ones are already appended.
                CancellationToken.ThrowIfCancellationRequested();

                if (kvp.Value == null)
                {
                    Tracer.Info($"LinkSolo with id {kvp.Key} is null.", this, nameof(UploadAndMergeLinkSolos));
                    throw new InvalidOperationException($"LinkSolo with id {kvp.Key} is not set.");
                }

                EntityIdPayload idPayload = new EntityIdPayload(this.Entity, (int)kvp.Key);
                FileMetadata metadata = new FileMetadata(FileCategory.LinkSolo, idPayload);

                string linkSoloLocalPath = this.localFolderPathProvider.GetFilePath(metadata);

                Tracer.Info($"Merging linkSolo with id {kvp.Key}", this, nameof(UploadAndMergeLinkSolos));
                MergeLinkSoloToLinkMerged(this.ConfigurationProvider, linkSoloLocalPath, this.BackupVersionTime, metadata);
            }

            // The fresh map means later LinkBlock calls create new LinkSolo databases; if a merge
            // throws, this line is not reached and the old entries remain.
            this.linkSoloDbManager = new ConcurrentDictionary<long, DbManager<LinkSolo>>();
        }

        public override void Release()
        {
            if (this.linkSoloDbManager != null)
            {
                foreach (KeyValuePair<long, DbManager<LinkSolo>> kvp in this.linkSoloDbManager)
                {
                    if (kvp.Value != null && kvp.Value.IsStarted)
                    {
                        Tracer.Info($"Stopping with RDF id : {kvp.Key}", this, nameof(Release));
                        kvp.Value.Stop(db =>
                        {
                            db.CommitTransaction(true);
                        }, this.ConfigurationProvider.DbCloseTimeout);
                    }
                }

                // Setting the map to null makes a second Release do nothing.
                this.linkSoloDbManager = null;
            }
        }
    }
}
