using System;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Providers.StorageHistory
{
    using System;
    using System.Collections.Generic;
    using Lannoto.Common.Database.Contract.Interface;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Common.Database.SqliteManagement;
    using Lannoto.Common.Database.SqliteManagement.Helpers;
    using Lannoto.Contracts.Data.Database;
    using Lannoto.PhysicalBackup.Common;
    using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
    using Lannoto.PhysicalBackup.Providers.StorageHistory.Interfaces;

    /// <summary>
    ///     Storage History database provider
    /// </summary>
    public class StorageHistoryProvider : BaseComponent
    {
        #region Fields

        /// <summary>
        ///     Defines the instance lock.
        /// </summary>
        private static readonly object instanceLock = new object();

        /// <summary>
        ///     Defines the database.
        /// </summary>
        private SqliteProvider database;

        /// <summary>
        ///     Defines the connection.
        /// </summary>
        private ConnectionStringDetails connection;

        /// <summary>
        ///     Defines the instance.
        /// </summary>
        private static StorageHistoryProvider instance;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="StorageHistoryProvider" /> class.
        /// </summary>
        public StorageHistoryProvider() : base("StorageHistory") { }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the DatabasePath
        /// </summary>
        public string DatabasePath { get; set; }

        #endregion

        #region Interface

        /// <summary>
        ///     Gets the database context.
        /// </summary>
        /// <returns>A database context.</returns>
        public IBaseContext<IStorageHistoryUow> GetDbContext()
        {
            // Each call makes a new context and so a new connection; this.database and
            // this.connection stay null when Open failed.
            return new StorageHistoryContext(this.database, this.connection);
        }

        /// <summary>
        ///     Inserts storage entry details.
        /// </summary>
        /// <param name="timestamp">The timestamp when the storage entry was taken.</param>
        /// <param name="locationPath">The filesystem path of the storage location.</param>
        /// <param name="locationType">The storage location type.</param>
        /// <param name="actualSize">The actual size used on disk.</param>
        /// <param name="originalSize">The total size of the raw data.</param>
        public void InsertStorageEntry(DateTime timestamp, string locationPath, BackupLocationTypeBrief locationType, long actualSize, long originalSize)
        {
            // Opening is lazy: the first call of any public method creates the database file and
            // schema.
            if (this.database == null)
            {
                this.Open();
            }

            using (IBaseContext<IStorageHistoryUow> context = this.GetDbContext())
            {
                // Passing false opens a transaction and holds the context's writer lock until the
                // unit of work is committed or disposed.
                using (IStorageHistoryUow uow = context.CreateUnitOfWork(false))
                {
                    uow.Results.InsertStorageEntry(timestamp, locationPath, locationType, actualSize, originalSize);
                    // Without this commit, disposing the unit of work rolls back both the location
                    // row and the entry row.
                    uow.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Get a Backup Location Id from a specified location
        /// </summary>
        /// <param name="locationPath"></param>
        /// <param name="locationType"></param>
        /// <returns>guid</returns>
        public Guid GetBackupLocationId(string locationPath, BackupLocationTypeBrief locationType)
        {
            if (this.database == null)
            {
                this.Open();
            }

            using (var context = this.GetDbContext())
            {
                // Opened as a writer even though it only reads, so it waits for other writers.
                // Nothing is committed, so the transaction is rolled back when the unit of work is
                // disposed.
                using (var uow = context.CreateUnitOfWork(false))
                {
                    return uow.Results.GetStorageLocationId(locationPath, locationType);
                }
            }
        }

        /// <summary>
        ///     Gets the latest storage entry details for local and offsite storage.
        /// </summary>
        public List<PhysicalServerStorageStatisticBrief> GetLatestStorageEntries()
        {
            if (this.database == null)
            {
                this.Open();
            }

            using (IBaseContext<IStorageHistoryUow> baseContext = this.GetDbContext())
            {
                // As in GetBackupLocationId, this opens a writer that is never committed and is
                // rolled back on dispose.
                using (IStorageHistoryUow uow = baseContext.CreateUnitOfWork(false))
                {
                    return uow.Results.GetLatestStorageEntries();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Gets the static instance.
        /// </summary>
        /// <returns>A <see cref="StorageHistoryProvider" />.</returns>
        public static StorageHistoryProvider GetInstance()
        {
            // Double-checked locking: the outer check skips the lock once an instance exists, and
            // the inner check stops two threads that both saw null from each creating one.
            if (instance == null)
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new StorageHistoryProvider();
                    }
                }
            }

            return instance;
        }

        /// <summary>
        ///     Opens a database connection.
        /// </summary>
        private void Open()
        {
            // Shares the lock that guards the singleton, so concurrent first calls set up the
            // schema only once.
            lock (instanceLock)
            {
                if (this.connection == null)
                {
                    // A path set by the caller before the first call is kept. Only a null or empty
                    // path falls back to the default location.
                    if (string.IsNullOrEmpty(this.DatabasePath))
                    {
                        this.DatabasePath = Paths.GetStorageHistoryPath();
                    }

                    try
                    {
                        ConnectionStringDetails details = new ConnectionStringDetails()
                        {
                            DataSource = this.DatabasePath,
                        };

                        SqliteProvider provider = this.database;
                        if (provider == null)
                        {
                            provider = new SqliteProvider();
                        }

                        // Creates the tables described by the nested classes of Schema.
                        DataDefinitionBuilder.SetupSchema(provider, details, typeof(Schema));
                        this.connection = details;
                        this.database = provider;
                    }
                    catch (Exception e)
                    {
                        // Failures are only logged. The fields are set only after the schema is
                        // created, so a later call runs Open again.
                        this.Logger.Warn($"Failed to open storage history database connection. {e}", this, System.Reflection.MethodBase.GetCurrentMethod().Name);
                    }
                }
            }
        }

        #endregion
    }
}
