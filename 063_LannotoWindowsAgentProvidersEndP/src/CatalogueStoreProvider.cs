/*
 * Stores NTFS file records and their volume records in SQLite catalogue databases and reads them
 * back. Each public call first runs OpenConnection with a database path, which rebuilds the
 * SqliteProvider, connection details and CatalogueProvider only when that path differs from the
 * current one. The call then takes a context from the provider, opens a unit of work and disposes
 * both before returning. CreateCatalogue uses the path last passed to SetDatabasePath, while the
 * two read methods take their own path. Every path passed to SetDatabasePath is kept so that
 * disposal can delete those files and their folders.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.SqliteManagement;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue
{
    /// <summary>
    /// Manage the catalogues stores.
    /// </summary>
    public class CatalogueStoreProvider : ICatalogueStore, IDisposable
    {
        /// <summary>
        /// Falls back to a TraceSource with an empty name when no logger is given.
        /// </summary>
        private readonly ITraceSource log;

        private readonly IFolderPaths folderPaths;
        /// <summary>
        /// Set by SetDatabasePath and read only by CreateCatalogue.
        /// </summary>
        private string databasePath;

        /// <summary>
        /// The database, provider and connection details are replaced together by OpenConnection
        /// and belong to one path at a time.
        /// </summary>
        private IDatabase database;
        private CatalogueProvider resultsProvider;
        /// <summary>
        /// Every path passed to SetDatabasePath, duplicates included, so Dispose can delete each of
        /// them.
        /// </summary>
        private readonly List<string> databasePaths;
        protected ConnectionStringDetails connection;

        private bool disposedValue = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="CatalogueStoreProvider"/> class.
        /// </summary>
        /// <param name="folderPaths">The folder paths.</param>
        /// <param name="logger">The logger.</param>
        public CatalogueStoreProvider(IFolderPaths folderPaths, ITraceSource logger)
        {
            log = logger ?? new TraceSource(string.Empty, true);
            databasePaths = new List<string>();
            this.folderPaths = folderPaths;
        }


        /// <summary>
        /// Sets the database path.
        /// </summary>
        /// <param name="databasePath">The database path.</param>
        public void SetDatabasePath(string databasePath)
        {
            this.databasePath = databasePath;
            // A repeated path is listed twice; Dispose skips the repeat because its folder no
            // longer exists.
            databasePaths.Add(databasePath);
        }


        /// <summary>
        /// Creates the catalogue.
        /// </summary>
        /// <param name="fileInfoList">The file information list.</param>
        /// <param name="volumeInfo"></param>
        /// <returns> True if the catalogue was created. </returns>
        public bool CreateCatalogue(IEnumerable<FileInfoNtfs> fileInfoList, VolumeInfo volumeInfo)
        {
            log.Info("Creating catalogue", this, nameof(CreateCatalogue));
            // This call sits outside the try, so a failure here reaches the caller instead of
            // returning false.
            OpenConnection(databasePath);

            try
            {
                using (var context = resultsProvider.DbContext)
                {
                    // False makes a writable unit of work that begins a transaction; disposing it
                    // without SaveChanges, as on the early return below, rolls that transaction
                    // back.
                    using (var uow = context.CreateUnitOfWork(false))
                    {
                        // The volume is inserted only when no record with that name exists, so
                        // repeated calls reuse one volume record.
                        if (uow.Catalogue.GetVolumeRecordByVolumeName(volumeInfo.VolumeName) == null)
                            uow.Catalogue.InsertVolumeRecord(volumeInfo);

                        // Reads the stored record back so its Id can link the file records below.
                        volumeInfo = uow.Catalogue.GetVolumeRecordByVolumeName(volumeInfo.VolumeName);
                        if (volumeInfo == null)
                            return false;

                        foreach (var fileInfo in fileInfoList)
                        {
                            // A file that fails to insert is logged and skipped; the remaining
                            // files are still inserted and committed.
                            try
                            {
                                uow.Catalogue.InsertFileRecord(fileInfo, volumeInfo.Id);
                            }
                            catch (Exception ex)
                            {
                                log.Error($"Could not insert record for file FRN: {fileInfo.FileReferenceNumber}", ex, this, nameof(CreateCatalogue));
                            }
                        }

                        // Commits the volume and all file inserts in one transaction.
                        uow.SaveChanges();
                    }
                }

                log.Info("Creating catalogue done", this, nameof(CreateCatalogue));

                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error occurred", ex, this, nameof(CreateCatalogue));
            }

            return false;
        }


        /// <summary>
        /// Gets all file record infos.
        /// </summary>
        /// <returns> The record infos. </returns>
        public List<FileInfoNtfs> GetFileInfoRecords(string databasePath, List<string> uniqueId)
        {
            log.Info("GetAllFileInfoRecords catalogue", this, nameof(GetFileInfoRecords));
            // Uses the parameter, not the field, so reading another path rebuilds the provider for
            // that path.
            OpenConnection(databasePath);

            try
            {
                using (var context = resultsProvider.DbContext)
                {
                    // The default read-only unit of work opens no transaction, so nothing is
                    // committed or rolled back.
                    using (var uow = context.CreateUnitOfWork())
                    {
                        try
                        {
                            var volumes = uow.Catalogue.GetAllVolumeRecords();
                            return uow.Catalogue.GetAllFileInfoRecords(volumes, uniqueId);
                        }
                        catch (Exception ex)
                        {
                            // After this log the method falls through and returns null.
                            log.Error("Could not get all records", ex, this, nameof(GetFileInfoRecords));
                        }
                    }
                }

                log.Info("Creating catalogue done", this, nameof(GetFileInfoRecords));
            }
            catch (Exception ex)
            {
                log.Error("Error occurred", ex, this, nameof(GetFileInfoRecords));
            }

            // Errors yield null rather than an empty list.
            return null;
        }

        /// <summary>
        /// Lists a catalogues files in the folder specified.
        /// </summary>
        /// <param name="databasePath">The path of the database file.</param>
        /// <param name="folderId">The file identifier.</param>
        /// <returns></returns>
        public List<FileInfoNtfs> GetFilesInFolder(string databasePath, string folderId)
        {
            OpenConnection(databasePath);

            // A null or empty folderId lists the available volumes instead of a folder's contents.
            var isFolderIdNullOrEmpty = string.IsNullOrEmpty(folderId);

            try
            {
                using (var context = resultsProvider.DbContext)
                {
                    using (var uow = context.CreateUnitOfWork())
                    {
                        return isFolderIdNullOrEmpty
                            ? uow.Catalogue.GetAvailableVolumes()
                            : uow.Catalogue.GetFilesInFolder(folderId);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to get files in folder.", ex, this, nameof(GetFilesInFolder));
            }

            return null;
        }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        /// <param name="databasePath">The database path.</param>
        private void OpenConnection(string databasePath)
        {
            // Rebuilds only when there is no connection or the path differs; string Equals is
            // ordinal, so paths that differ only in case also rebuild.
            if (connection == null || !connection.DataSource.Equals(databasePath))
            {
                // Clearing all three first makes the null checks below create fresh objects for
                // the new path.
                database = null;
                connection = null;
                resultsProvider = null;
                try
                {
                    connection = new ConnectionStringDetails
                    {
                        DataSource = databasePath
                    };

                    if (database == null)
                        database = new SqliteProvider();

                    if (resultsProvider == null)
                        resultsProvider = new CatalogueProvider(database, connection);
                }
                catch (Exception ex)
                {
                    log.Warn($"Failed to open connection. {ex}", this, nameof(OpenConnection));
                    // Clearing the connection makes the next call retry the rebuild; the exception
                    // is rethrown to the caller.
                    connection = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing">If disposing equals true, dispose all managed and unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    connection = null;
                    database = null;
                    resultsProvider = null;
                }

                try
                {
                    // One try wraps the whole loop, so a failure on one path leaves the remaining
                    // paths undeleted.
                    foreach (var path in databasePaths)
                    {
                        // Holds the folder that contains the database file, not a file name.
                        var fileName = Path.GetDirectoryName(path);
                        if (Directory.Exists(fileName))
                        {
                            File.Delete(path);
                            // A non-recursive delete that throws if the folder still has other
                            // files; the catch below swallows that.
                            Directory.Delete(fileName);
                        }
                    }
                }
                catch { /* hide exceptions on cleanup db */ }
                disposedValue = true;
            }
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
    }
}
