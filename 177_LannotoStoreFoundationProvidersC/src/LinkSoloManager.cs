/*
 * Keeps one LinkSolo database per PPF id, each run by its own DbManager and paired with the
 * FileMetadata that names its local file and upload target. Initialize stores the backup version
 * time, entity and upload callback. LinkBlock and UnlinkBlock then send each block to the database
 * for its location's PPF id, creating that database on first use, and queue the change without
 * waiting. Commit and CommitAll queue a commit followed by a new transaction, while Close and
 * CloseAll stop managers with a final commit. UploadLinkSolos closes every database, uploads each
 * file and then forgets them all, with access to the dictionary serialized by locking the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.HealthMonitor;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common.OptionSupport;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers.Common
{
    public class LinkSoloManager : Releasable, ILinkSoloManager
    {
        private readonly IStore _store;
        private readonly IBackupOptions _backupOptions;
        private readonly IConcurrencyConfig _concurrencyConfig = ConcurrencyConfig.Default;
        private readonly ILocalFolderProvider _localFolderProvider;

        /// <summary>
        /// Keyed by PPF id; Item1 is the file metadata whose payload is an
        /// EntityIdTimestampPayload, and Item2 is the manager that owns the open database.
        /// </summary>
        private Dictionary<long, (FileMetadata, DbManager<LinkSolo>)> _linkSoloDbs;
        public bool Initialized { get; private set; }

        private EntityIdentifier _entity;
        private DateTime _backupVersionTime;
        private readonly IRealmInfoProvider _realmInfoProvider;
        private readonly SessionContext _sessionContext;
        private Action _actionWhenUploading;

        public LinkSoloManager(IStore store, IBackupOptions backupOptions, ILocalFolderProvider localFolderProvider, IRealmInfoProvider realmInfoProvider, SessionContext sessionContext)
        {
            _store = store;
            _backupOptions = backupOptions;
            _localFolderProvider = localFolderProvider;
            _realmInfoProvider = realmInfoProvider;
            _sessionContext = sessionContext;

            _linkSoloDbs = new Dictionary<long, (FileMetadata, DbManager<LinkSolo>)>();
        }

        public void Close(int id)
        {
            lock (this)
            {
                // The int id widens to the long key, so Close finds the entry that
                // CreateLinkSoloDb stored for the same PPF id.
                if (_linkSoloDbs.TryGetValue(id, out var linkSoloData))
                {
                    linkSoloData.Item2.Stop(db =>
                    {
                        db.CommitTransaction();
                    }, _backupOptions.DbCloseTimeout);
                }
                else
                    throw new InvalidOperationException("Link Solo was not initialised.");
            }
        }

        public void CloseAll(bool clearFromMemory)
        {
            lock (this)
            {
                // Each manager is stopped after a final commit; entries stay in the dictionary
                // unless clearFromMemory is set, which lets UploadLinkSolos still read their
                // metadata.
                foreach (var linkSoloData in _linkSoloDbs)
                {
                    Tracer.Info($"Closing link solo db {linkSoloData.Key}", this);

                    linkSoloData.Value.Item2.Stop(
                        db =>
                        {
                            db.CommitTransaction();
                        }, _backupOptions.DbCloseTimeout);
                }

                if (clearFromMemory)
                    _linkSoloDbs.Clear();

                Tracer.Info("Link solo dbs closed", this);
            }
        }

        public void Commit(int id)
        {
            lock (this)
            {
                if (_linkSoloDbs.TryGetValue(id, out var linkSoloData))
                {
                    // Queued rather than awaited, so the commit may not have happened when this
                    // method returns.
                    linkSoloData.Item2.InvokeLater(
                        db =>
                        {
                            db.CommitTransaction();
                            db.BeginTransaction();
                        }, _backupOptions.DbQueryTimeout);
                }
                else
                    throw new InvalidOperationException("Link Solo was not initialised.");
            }
        }

        public void CommitAll()
        {
            lock (this)
            {
                foreach (var linkSoloData in _linkSoloDbs)
                {
                    linkSoloData.Value.Item2.InvokeLater(
                        db =>
                        {
                            db.CommitTransaction();
                            db.BeginTransaction();
                        }, _backupOptions.DbCloseTimeout);
                }
            }
        }

        public void Initialize(DateTime versionTimestamp, EntityIdentifier entity, Action actionWhenUploading, CancellationToken cancellationToken)
        {
            // Only a second call is rejected; nothing ever clears Initialized, so the instance
            // takes one version time and entity for its whole life.
            if (Initialized)
                throw new InvalidOperationException("Link solo manager already initialized");

            _backupVersionTime = versionTimestamp;
            _entity = entity;
            _actionWhenUploading = actionWhenUploading;

            Initialized = true;
        }

        public void LinkBlock(BlockInfo block)
        {
            // The cast throws InvalidCastException for any block whose shared location is not a
            // PPFBlockLocation.
            var location = (PPFBlockLocation)block.SharedBlock.Location;
            var linkSoloDb = GetOrCreateLinkSolo(location.PPFId);
            // Queued with the block's own deadline and not awaited, so the link is written later
            // on the database's queue.
            linkSoloDb.InvokeLater(db => db.LinkBlock(block), block.ProcessingDeadline);
        }

        public override void Release()
        {
            CloseAll(true);
        }

        public UnlinkBlockResult UnlinkBlock(BlockInfo block, CancellationToken cancellationToken)
        {
            var location = (PPFBlockLocation)block.SharedBlock.Location;
            var linkSoloDb = GetOrCreateLinkSolo(location.PPFId);
            linkSoloDb.InvokeLater(db => db.UnlinkBlock(block), block.ProcessingDeadline);
            // Always reports RemoveFromMapping, because the unlink has only been queued at this
            // point and its outcome is not known.
            return UnlinkBlockResult.RemoveFromMapping;
        }

        public void UploadLinkSolos()
        {
            lock (this)
            {
                // CloseAll(false) stops the managers but keeps the entries, so the loop below can
                // still find each file's metadata.
                CloseAll(false);
                foreach (var linkSoloData in _linkSoloDbs)
                {
                    // Cancellation is checked before each file, so a cancel leaves the earlier
                    // files uploaded and the later ones not.
                    _sessionContext.UserAbortCancellation.ThrowIfCancellationRequested();
                    _actionWhenUploading();

                    var timestampPayload = (EntityIdTimestampPayload)linkSoloData.Value.Item1.Payload;
                    // The checked cast throws OverflowException for a key outside the int range
                    // rather than querying a wrapped id.
                    var lastLinkSoloVersion = _realmInfoProvider.GetLastLinkSoloVersion(checked((int)linkSoloData.Key), timestampPayload.Entity);
                    // Example: a stored last version equal to the current file's timestamp already
                    // throws, since an upload must be strictly newer than the last recorded one.
                    if (lastLinkSoloVersion.HasValue && lastLinkSoloVersion.Value >= timestampPayload.Timestamp)
                        throw new InvalidOperationException($"Last link solo version {lastLinkSoloVersion.Value} cannot be more recent or equal to current {timestampPayload.Timestamp}");

                    var fileSite = new FileSite { FileInfo = linkSoloData.Value.Item1 };
                    using (var sourceData = new FileStream(_localFolderProvider.LocalRealmPathProvider.GetFilePath(fileSite.FileInfo), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        _store.PutFile(fileSite, sourceData, _sessionContext.UserAbortCancellation);
                    }

                    Tracer.Info($"Uploaded link solo with metadata: {linkSoloData.Value.Item1}", this);
                }

                // Reached only when every file has uploaded; an exception leaves the stopped
                // entries in the dictionary.
                _linkSoloDbs.Clear();
            }
        }

        public void CreateUnlinkEntityBlocksLinkSolo(int ppfId)
        {
            // Calls CreateNewLinkSolo directly, so Dictionary.Add throws ArgumentException if a
            // database for this PPF id already exists.
            var linkSoloDb = CreateNewLinkSolo(ppfId);

            // Unlike the queued block updates, this waits until the flag is actually set.
            linkSoloDb.InvokeAndWait(db => db.UnlinkAllEntityBlocks = true, _backupOptions.DbQueryTimeout);
        }

        public void SetPPFMonitorState(PPFMonitorState state)
        {
            lock (this)
            {
                foreach (var linkSoloData in _linkSoloDbs.Values)
                {
                    linkSoloData.Item2.InvokeLater(
                        db =>
                        {
                            db.PPFMonitorState = state;
                        }, _backupOptions.DbQueryTimeout);
                }
            }
        }

        private DbManager<LinkSolo> GetOrCreateLinkSolo(long id)
        {
            lock (this)
            {
                if (_linkSoloDbs.TryGetValue(id, out var linkSoloData))
                    return linkSoloData.Item2;

                return CreateNewLinkSolo(id);
            }
        }

        private DbManager<LinkSolo> CreateNewLinkSolo(long id)
        {
            // Re-entering the same lock from GetOrCreateLinkSolo is allowed because Monitor locks
            // are reentrant, so the lookup and the creation happen atomically.
            lock (this)
            {
                var linkSoloDb = CreateLinkSoloDb(id);
                _linkSoloDbs.Add(id, linkSoloDb);
                return linkSoloDb.Item2;
            }
        }

        private (FileMetadata, DbManager<LinkSolo>) CreateLinkSoloDb(long id)
        {
            Tracer.Info("Creating LinkSolo for backup version time: " + $"{_backupVersionTime:yyyy'-'MM'-'dd'T'HH':'mm':'ssK} with id {id}", this);

            // The checked cast fails for ids above int.MaxValue, and the strictly increasing clock
            // gives each new file a later timestamp than the last.
            var payload = new EntityIdTimestampPayload(_entity, checked((int)id), StrictlyIncreasingClock.TruncatedUtcNow);

            var fileMetadata = new FileMetadata(FileCategory.LinkSolo, payload);

            var dbPath = _localFolderProvider.LocalRealmPathProvider.GetFilePath(fileMetadata);
            // The factory gives each LinkSolo its path together with the payload id.
            var db = new DbManager<LinkSolo>(path => new LinkSolo(path, payload.Id));
            // The init opens or creates the file, begins the transaction that later commits rely
            // on, and stamps it with the version time and entity; these fields keep their defaults
            // if Initialize has not run.
            db.Start($"LinkSoloDB{id}", dbPath, _concurrencyConfig.BufferDegreeOfParallelism, dbInit =>
            {
                dbInit.Open(FileMode.OpenOrCreate);
                dbInit.BeginTransaction();
                dbInit.SetBackupVersion(_backupVersionTime);
                dbInit.SetBackupEntityInfoKvp(PropertyEncoder.Encode(_entity));
            }, _backupOptions.DbQueryTimeout);

            return (fileMetadata, db);
        }
    }
}
