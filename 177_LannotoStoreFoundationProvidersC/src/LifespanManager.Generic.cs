/*
 * Keeps a local lifespan database of block records and exposes it through a DbManager, which runs
 * each read or write as a delegate on the database via InvokeAndWait. SetupLifespan must prepare
 * the local file before anything else: it fetches or creates the file, clears the stored checksum,
 * starts the manager so the database opens and begins a transaction, and saves the version and
 * backup type. Most block methods start the manager on demand by calling SetupLifespan again with
 * those saved values. ForEachBlock, GetKvpValue, GetLifespanPath and LastFailedBackupVersionUtc
 * throw instead. CloseLifespan stamps the version, commits and vacuums while stopping.
 * UploadLifespan then sends the local file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;

namespace Lannoto.Store.Foundation.Providers.Common
{
    public class LifespanManager<T> : Releasable, ILifespanManager where T : BaseLifespanDatabase
    {
        /// <summary>
        /// Supplies the degree of parallelism passed to DbManager.Start.
        /// </summary>
        private readonly ITubeOptions TubeOptions;
        /// <summary>
        /// Supplies DbQueryTimeout for startup and DbCloseTimeout for every other database call,
        /// including plain reads.
        /// </summary>
        private readonly IBackupOptions BackupOptions;

        /// <summary>
        /// All access to the T instance goes through this manager. IsStarted gates every public
        /// member of the class.
        /// </summary>
        private DbManager<T> LifespanDbManager;
        private ILocalFolderManager LocalFolder;

        public bool Initialized
        {
            get { return LifespanDbManager.IsStarted; }
        }

        public DateTime? LastFailedBackupVersionUtc
        {
            get
            {
                if (!LifespanDbManager.IsStarted)
                {
                    throw new InvalidOperationException("Lifespan manager not started");
                }

                return LifespanDbManager.InvokeAndWait(db => db.LastFailedBackupVersionUtc, BackupOptions.DbCloseTimeout);
            }

            set
            {
                if (! LifespanDbManager.IsStarted)
                {
                    throw new InvalidOperationException("Lifespan manager not started");
                }

                LifespanDbManager.InvokeAndWait(db => db.LastFailedBackupVersionUtc = value, BackupOptions.DbCloseTimeout);
            }
        }

        /// <summary>
        /// Saved by SetupLifespan for the on-demand restarts. Before the first SetupLifespan call
        /// this is null and cdpBackupType holds its enum default, and a restart would use those
        /// values.
        /// </summary>
        private DateTime? PreviousBackupVersion;
        private CdpBackupType cdpBackupType;

        public LifespanManager(ILocalFolderManager localFolderManager, ITubeOptions tubeOptions, IBackupOptions BackupOptions)
        {
            TubeOptions = tubeOptions;
            this.BackupOptions = BackupOptions;
            LocalFolder = localFolderManager;
            // Casting null to Func<string, T> picks the constructor overload that takes a factory
            // delegate.
            LifespanDbManager = new DbManager<T>((Func<string, T>)null);
        }


        public void SetupLifespan(DateTime? previousBackupVersion, CdpBackupType cdpBackupType, CancellationToken cancellationToken)
        {
            // The database file has to be fetched or created locally before Start opens it with
            // FileMode.Open, which fails if the file is missing. The last argument is true only
            // for pinned backup versions.
            LocalFolder.FetchOrCreateLifespanDatabase(cdpBackupType, previousBackupVersion, cancellationToken, null, cdpBackupType == CdpBackupType.PinnedBackupVersion);
            LocalFolder.NullifyLifespanBackupLocationChecksum();
            
            // The start delegate opens the file that must already exist and opens a transaction.
            // Writes therefore stay uncommitted until RemoveBlocksFromLifespan or CloseLifespan
            // commits them.
            LifespanDbManager.Start("LifespanDB", LocalFolder.GetLifespanDBPath(), TubeOptions.BackupBufferDegreeOfParallelism, db =>
            {
                db.Open(FileMode.Open);
                db.BeginTransaction();
            }, BackupOptions.DbQueryTimeout);

            // These are stored only after Start returns. If fetching or starting throws, the
            // values saved by an earlier call stay in place.
            PreviousBackupVersion = previousBackupVersion;
            this.cdpBackupType = cdpBackupType;
        }

        public DateTime? GetLastBackupVersionUtc(CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
            {
                // The manager starts on demand with the saved version and type, so callers need
                // not call SetupLifespan themselves before a read.
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            }

            return LifespanDbManager.InvokeAndWait(db => db.LastBackupVersionUtc, BackupOptions.DbCloseTimeout);
        }

        public long GetFirstUsedIfExists(BlockInfo block, CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
            {
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            }

            return LifespanDbManager.InvokeAndWait(db =>
                        db.GetFirstUsedIfExists(block), BackupOptions.DbCloseTimeout);
        }

        public void AddBlocksToLifespan(IEnumerable<BlockInfo> blocks, CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
            {
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            }

            LifespanDbManager.InvokeAndWait(
                db =>
                {
                    // New blocks are inserted and existing ones get their last-used value updated,
                    // inside the open transaction.
                    db.InsertBlocksOrUpdateLastUsed(blocks);
                }, BackupOptions.DbCloseTimeout);
        }

        public void RemoveBlocksFromLifespan(MappingDatabase mappingDb, bool removeTempIndexesAfterwards, CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
            {
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            }

            LifespanDbManager.InvokeAndWait(db =>
            {
                // The open transaction is committed before the bulk delete. A new one is begun
                // afterwards, so a transaction is again open for later writes, as the start
                // delegate arranged.
                db.CommitTransaction(true);
                db.FastDeleteBlocks(mappingDb, removeTempIndexesAfterwards);
                db.BeginTransaction();
            }, BackupOptions.DbCloseTimeout);
        }

        public void EmptyLifespan(CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
            {
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            }

            LifespanDbManager.InvokeAndWait(db =>
            {
                // The delete runs inside the current transaction and is committed here only if a
                // later commit happens.
                db.DeleteAllBlocks();
            }, BackupOptions.DbCloseTimeout);
        }

        public BlockInfo GetBlock(byte[] plaintextChecksum, CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
            {
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            }

            return LifespanDbManager.InvokeAndWait(db =>
                        db.GetBlock(plaintextChecksum), BackupOptions.DbCloseTimeout);
        }

        public void ForEachBlock(Action<BlockInfo> action)
        {
            if (!LifespanDbManager.IsStarted)
            {
                throw new InvalidOperationException("Lifespan manager not started");
            }

            // GetAllBlocks is given null. The action is called once per block, all within a single
            // InvokeAndWait call bounded by DbCloseTimeout.
            LifespanDbManager.InvokeAndWait(db => { foreach (BlockInfo block in db.GetAllBlocks(null)) { action(block); } }, BackupOptions.DbCloseTimeout);
        }

        public string GetKvpValue(string key)
        {
            if (!LifespanDbManager.IsStarted)
            {
                throw new InvalidOperationException("Lifespan manager not started");
            }

            // The key is looked up through the database's indexer.
            return LifespanDbManager.InvokeAndWait(db => db[key], BackupOptions.DbCloseTimeout);
        }

        public void CloseLifespan(DateTime lastBackupVersion)
        {
            Tracer.Info("Closing Lifespan Database", this);

            // Before the manager stops, the version is stamped and the open transaction is
            // committed. A vacuum then runs using the default interval.
            LifespanDbManager.Stop(db =>
            {
                db.LastBackupVersionUtc = lastBackupVersion;
                db.CommitTransaction(true);
                db.PerformPeriodicVacuum(Constants.DefaultVacuumInterval);
            }, BackupOptions.DbCloseTimeout);
        }

        public void UploadLifespan(CancellationToken cancellationToken)
        {
            Tracer.Info("Uploading Lifespan Database", this);
            // Sends the local database file. Only changes committed by CloseLifespan or
            // RemoveBlocksFromLifespan are certain to be in it.
            LocalFolder.PutLifespanDatabase(cancellationToken);
        }

        /// <summary>
        /// Looks the block up by its checksum; a missing block reads as 0, as in LifespanManager.
        /// </summary>
        public long GetBlockLastUsed(BlockBlack blackBlock, CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
            {
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            }

            // If GetBlock returns null for an unknown checksum, the null-conditional yields null
            // and ?? turns it into 0.
            return LifespanDbManager.InvokeAndWait(db => db.GetBlock(blackBlock.PlaintextChecksum)?.LastUsed ?? 0, BackupOptions.DbCloseTimeout);
        }

        public string GetLifespanPath()
        {
            // Unlike the block methods, this does not start the manager on demand.
            if (!Initialized)
            {
                throw new InvalidOperationException("Lifespan manager must be initialized");
            }

            return LifespanDbManager.Database.Path;
        }

        public override void Release()
        {
            Tracer.Info("Releasing Lifespan Manager", this);
            // Checking both null and IsStarted lets Release run before SetupLifespan without
            // failing. Unlike CloseLifespan, it writes no version and runs no commit delegate.
            if (LifespanDbManager != null && LifespanDbManager.IsStarted)
            {
                LifespanDbManager.Stop(BackupOptions.DbCloseTimeout);
            }
        }
    }
}
