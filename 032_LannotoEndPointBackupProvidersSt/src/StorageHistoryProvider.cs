/*
 * Gives the process one access point to the storage history SQLite database. Each public operation
 * opens the database on first use, setting up its schema. It then creates a new context and a
 * write unit, makes one repository call, and disposes both. The static lock is taken for writing
 * during creation of the instance and during Open, and for reading around each operation, so Open
 * waits until running operations finish.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.SqliteManagement;
using Lannoto.Common.Database.SqliteManagement.Helpers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Providers.StorageHistory.Interfaces;
using System.Threading;
using System;
using System.Collections.Generic;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;

namespace Lannoto.EndPointBackup.Providers.StorageHistory
{
    public class StorageHistoryProvider : BaseComponent
    {
        /// <summary>
        /// Guards both creation of the single instance and Open, as writes, against operations,
        /// which take it as reads.
        /// </summary>
        private static readonly ReaderWriterLockSlim instanceLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Read only by Open when it first runs; if it is empty, the default storage history path
        /// is used.
        /// </summary>
        public string DatabasePath { get; set; }

        private SqliteProvider database;
        private ConnectionStringDetails connection;
        private static StorageHistoryProvider instance;

        public StorageHistoryProvider() : base("StorageHistory")
        { }

        /// <summary>
        /// The null check is repeated inside the lock, so two threads that both pass the first
        /// check still create only one instance.
        /// </summary>
        public static StorageHistoryProvider GetInstance()
        {
            if (instance == null)
            {
                using (instanceLock.Write())
                {
                    if (instance == null) instance = new StorageHistoryProvider();
                }
            }

            return instance;
        }

        /// <summary>
        /// Runs while connection is null. If schema setup throws, the warning is logged and the
        /// fields stay unset, so a later call runs Open again.
        /// </summary>
        private void Open()
        {
            using (instanceLock.Write())
            {
                if (connection == null)
                {
                    if (string.IsNullOrEmpty(DatabasePath))
                        DatabasePath = Paths.GetStorageHistoryPath();

                    try
                    {
                        var details = new ConnectionStringDetails { DataSource = DatabasePath };
                        // The fields are assigned only after SetupSchema succeeds, with database
                        // last. The public methods test database, so they run Open again until the
                        // whole setup has worked.
                        var provider = database ?? new SqliteProvider();

                        DataDefinitionBuilder.SetupSchema(provider, details, typeof(Schema));
                        connection = details;
                        database = provider;
                    }
                    catch (Exception exc)
                    {
                        Logger.Warn($"Failed to open storage history database connection. {exc}", this);
                    }
                }
            }
        }

        /// <summary>
        /// Each call makes a new context, which opens its own connection from database and
        /// connection.
        /// </summary>
        public IBaseContext<IStorageHistoryUow> GetDbContext()
        {
            return new StorageHistoryContext(database, connection);
        }

        /// <summary>
        /// SaveChanges commits the write unit; if the call before it throws, disposing the unit
        /// rolls the transaction back.
        /// </summary>
        public void InsertStorageEntry(DateTime timestamp, string locationPath, BackupLocationTypeBrief locationType, long actualSize, long originalSize)
        {
            if (database == null) Open();

            using (instanceLock.Read())
            using (var repo = GetDbContext())
            using (var unit = repo.CreateUnitOfWork(false))
            {
                unit.Results.InsertStorageEntry(timestamp, locationPath, locationType, actualSize, originalSize);
                unit.SaveChanges();
            }
        }

        /// <summary>
        /// Uses a write unit but never calls SaveChanges, so its transaction is rolled back on
        /// dispose; the lookup writes nothing.
        /// </summary>
        public Guid GetBackupLocationId(string locationPath, BackupLocationTypeBrief locationType)
        {
            if (database == null) Open();

            using (instanceLock.Read())
            using (var repo = GetDbContext())
            using (var unit = repo.CreateUnitOfWork(false))
            {
                return unit.Results.GetStorageLocationId(locationPath, locationType);
            }
        }

        /// <summary>
        /// Like GetBackupLocationId, this runs in a write unit that is rolled back on dispose.
        /// </summary>
        public List<EndpointStorageStatisticBrief> GetLatestStorageEntries()
        {
            if (database == null) Open();

            using (instanceLock.Read())
            using (var repo = GetDbContext())
            using (var unit = repo.CreateUnitOfWork(false))
            {
                return unit.Results.GetLatestStorageEntries();
            }
        }
    }
}
