/*
 * Keeps a lifespan database of blocks for a backup through a DbManager. It fetches or creates the
 * local copy of the database, runs every read and write through the manager, and finally stops the
 * manager and uploads the file. SetupLifespan fetches the file and starts the manager. Most
 * operations call it lazily with the version and backup type stored by the last setup (null and
 * the enum default if there was none), while LastFailedBackupVersionUtc, ForEachBlock and
 * GetKvpValue throw instead. A transaction stays open from start until CloseLifespan, which
 * records the last backup version, commits and vacuums before stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Providers.Common.OptionSupport;
using System.Threading;
using Lannoto.Common.Backup;
using Lannoto.Common.Utils;
using Polly.Contrib.WaitAndRetry;

namespace Lannoto.Store.Foundation.Providers.Common
{
    public class LifespanManager : Releasable, ILifespanManager
    {
        /// <summary>
        /// DbCloseTimeout bounds every InvokeAndWait and Stop call here, while DbQueryTimeout is
        /// used only as the startup deadline.
        /// </summary>
        private readonly IBackupOptions BackupOptions;
        public bool Initialized => LifespanDbManager.IsStarted;

        public DateTime? LastFailedBackupVersionUtc
        {
            get
            {
                if (!LifespanDbManager.IsStarted)
                    throw new InvalidOperationException("Lifespan manager not started");
                // Runs on the database manager and blocks until the value comes back or
                // DbCloseTimeout expires.
                return LifespanDbManager.InvokeAndWait(db => db.LastFailedBackupVersionUtc, BackupOptions.DbCloseTimeout);
            }
            set
            {
                if (!LifespanDbManager.IsStarted)
                    throw new InvalidOperationException("Lifespan manager not started");
                LifespanDbManager.InvokeAndWait(db => db.LastFailedBackupVersionUtc = value, BackupOptions.DbCloseTimeout);
            }
        }

        private DbManager<LifespanDatabase> LifespanDbManager;
        private readonly IConcurrencyConfig concurrencyConfig = ConcurrencyConfig.Default;
        private ILocalFolderManager LocalFolder;
        /// <summary>
        /// Remembered so that a lazy restart from any method reuses the arguments of the last
        /// SetupLifespan call.
        /// </summary>
        private DateTime? PreviousBackupVersion;
        private CdpBackupType cdpBackupType;

        public LifespanManager(ILocalFolderManager localFolderManager, IBackupOptions BackupOptions)
        {
            this.BackupOptions = BackupOptions;
            LocalFolder = localFolderManager;
            LifespanDbManager = new DbManager<LifespanDatabase>();
        }

        public void SetupLifespan(DateTime? previousBackupVersion, CdpBackupType cdpBackupType, CancellationToken cancellationToken)
        {
            // The existing lifespan is updated only for a pinned backup version; other backup
            // types just fetch or create the database file.
            LocalFolder.FetchOrCreateLifespanDatabase(cdpBackupType, previousBackupVersion, cancellationToken, updateLifespan: cdpBackupType == CdpBackupType.PinnedBackupVersion);
            LocalFolder.NullifyLifespanBackupLocationChecksum();
            // The init action opens with FileMode.Open, so it relies on the fetch above having put
            // the file in place; the transaction it begins holds every later write until a commit.
            LifespanDbManager.Start("LifespanDB", LocalFolder.GetLifespanDBPath(), concurrencyConfig.BufferDegreeOfParallelism, db =>
            {
                db.Open(FileMode.Open);
                db.BeginTransaction();
            }, deadline: BackupOptions.DbQueryTimeout);

            // Stored only after Start returns, so a failed start leaves the previous values for
            // the next lazy setup.
            PreviousBackupVersion = previousBackupVersion;
            this.cdpBackupType = cdpBackupType;
        }

        public DateTime? GetLastBackupVersionUtc(CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            return LifespanDbManager.InvokeAndWait(db => db.LastBackupVersionUtc, BackupOptions.DbCloseTimeout);
        }

        public long GetFirstUsedIfExists(BlockInfo block, CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            return LifespanDbManager.InvokeAndWait(db => db.GetFirstUsedIfExists(block), BackupOptions.DbCloseTimeout);
        }

        public void AddBlocksToLifespan(IEnumerable<BlockInfo> blocks, CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            LifespanDbManager.InvokeAndWait(
                db =>
                {
                    db.InsertBlocksOrUpdateLastUsed(blocks);
                }, BackupOptions.DbCloseTimeout);

        }

        public void RemoveBlocksFromLifespan(MappingDatabase mappingDb, bool removeTempIndexesAfterwards, CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);

            LifespanDbManager.InvokeAndWait(db =>
            {
                // Pending inserts are committed before the fast delete runs against the mapping
                // database, and a new transaction is begun afterwards so later calls still find
                // one open.
                db.CommitTransaction();
                db.FastDeleteBlocks(mappingDb, removeTempIndexesAfterwards);
                db.BeginTransaction();
            }, BackupOptions.DbCloseTimeout);
        }

        public void EmptyLifespan(CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            LifespanDbManager.InvokeAndWait(db => db.DeleteAllBlocks(), BackupOptions.DbCloseTimeout);
        }

        public long GetBlockLastUsed(BlockBlack blackBlock, CancellationToken cancellationToken)
        {
            if (!LifespanDbManager.IsStarted)
                SetupLifespan(PreviousBackupVersion, cdpBackupType, cancellationToken);
            return LifespanDbManager.InvokeAndWait(db =>
                db.GetBlockLastUsed(blackBlock), BackupOptions.DbCloseTimeout);
        }


        /// <summary>
        /// The action is called once for each block inside a single InvokeAndWait, so the whole
        /// loop runs within one DbCloseTimeout wait.
        /// </summary>
        public void ForEachBlock(Action<BlockInfo> action)
        {
            if (!LifespanDbManager.IsStarted)
                throw new InvalidOperationException("Lifespan manager not started");

            LifespanDbManager.InvokeAndWait(db =>
            {
                foreach (var block in db.GetAllBlocks())
                {
                    action(block);
                }
            }, BackupOptions.DbCloseTimeout);
        }

        public string GetKvpValue(string key)
        {
            if (!LifespanDbManager.IsStarted)
                throw new InvalidOperationException("Lifespan manager not started");

            return LifespanDbManager.InvokeAndWait(db => db[key], BackupOptions.DbCloseTimeout);
        }


        public void CloseLifespan(DateTime lastBackupVersion)
        {
            Tracer.Info("Closing Lifespan Database", this);
            // The final action records the last backup version, commits the long-running
            // transaction and vacuums on the default interval, all before the manager stops.
            LifespanDbManager.Stop(db =>
            {
                db.LastBackupVersionUtc = lastBackupVersion;
                db.CommitTransaction();
                db.PerformPeriodicVacuum(Constants.DefaultVacuumInterval);
            }, BackupOptions.DbCloseTimeout);
        }

        public void UploadLifespan(CancellationToken cancellationToken)
        {
            Tracer.Info("Uploading Lifespan Database", this);
            // Sends the local database file; CloseLifespan should run first so that the committed
            // state is what gets uploaded.
            LocalFolder.PutLifespanDatabase(cancellationToken);
        }

        public string GetLifespanPath()
        {
            if (!Initialized)
                throw new InvalidOperationException("Lifespan manager must be initialized");
            return LifespanDbManager.Database.Path;
        }

        public override void Release()
        {
            Tracer.Info("Releasing Lifespan Manager", this);
            // Stops without the commit that CloseLifespan performs; the IsStarted check makes
            // Release do nothing if the manager was never started or is already stopped.
            if (LifespanDbManager != null && LifespanDbManager.IsStarted)
                LifespanDbManager.Stop(BackupOptions.DbCloseTimeout);
        }
    }
}
