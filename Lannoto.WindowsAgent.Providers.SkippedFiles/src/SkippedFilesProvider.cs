using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Interfaces;

namespace Lannoto.WindowsAgent.Providers.SkippedFiles
{
    /// <summary>
    /// The files a file backup left out, one row per volume and volume-relative path, kept in a
    /// SQLite file that travels with the backups. A row's Ignored flag is set by the user and
    /// survives later backups of the same file.
    /// </summary>
    public class SkippedFilesProvider : ISkippedFilesProvider
    {
        private const string CreateVolumes = "CREATE TABLE IF NOT EXISTS Volumes (serial TEXT PRIMARY KEY, name TEXT, driveletter TEXT)";
        private const string CreateSkippedFiles = "CREATE TABLE IF NOT EXISTS SkippedFiles (id INTEGER PRIMARY KEY AUTOINCREMENT, serial TEXT NOT NULL, path TEXT NOT NULL, version INTEGER NOT NULL, reason INTEGER NOT NULL, ignored INTEGER NOT NULL, UNIQUE (serial, path))";
        private const string SelectColumns = "SELECT f.id, f.serial, f.path, f.version, f.reason, f.ignored, v.driveletter FROM SkippedFiles f LEFT JOIN Volumes v ON v.serial = f.serial";

        private readonly ITraceSource log;
        private SQLiteConnection connection;
        private SQLiteTransaction transaction;

        public SkippedFilesProvider(ITraceSource logger)
        {
            this.log = logger ?? new TraceSource(string.Empty, true);
        }

        /// <summary>
        /// Opens the database, creating the file and its tables when missing.
        /// </summary>
        public void Open(string databasePath)
        {
            this.Dispose();
            this.connection = OpenConnection(databasePath);
            this.log.Info("Opened skipped files database " + databasePath, this);
        }

        public void StartTransaction()
        {
            this.transaction = this.connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            this.transaction?.Commit();
            this.transaction?.Dispose();
            this.transaction = null;
        }

        public void AddVolumeInfo(VolumeInfo volumeInfo)
        {
            this.Execute("INSERT OR REPLACE INTO Volumes (serial, name, driveletter) VALUES (@serial, @name, @driveletter)",
                ("@serial", volumeInfo.VolumeSerialNumber), ("@name", volumeInfo.VolumeName), ("@driveletter", volumeInfo.DriveLetter));
        }

        /// <summary>
        /// A new file gets a row; a known one gets the new version, reason and flag.
        /// </summary>
        public void AddSkippedFile(VolumeInfo volumeInfo, string path, DateTime backupVersion, SkippedFileReason reason, bool IsIgnored, bool isNew)
        {
            string command = isNew
                ? "INSERT OR REPLACE INTO SkippedFiles (serial, path, version, reason, ignored) VALUES (@serial, @path, @version, @reason, @ignored)"
                : "UPDATE SkippedFiles SET version = @version, reason = @reason, ignored = @ignored WHERE serial = @serial AND path = @path";
            this.Execute(command, ("@serial", volumeInfo.VolumeSerialNumber), ("@path", path), ("@version", backupVersion.ToUniversalTime().Ticks),
                ("@reason", (int)reason), ("@ignored", IsIgnored ? 1 : 0));
        }

        public SkippedFileInfo GetSkippedFile(string volumeSerialNumber, string path)
        {
            return this.Query(SelectColumns + " WHERE f.serial = @serial AND f.path = @path", false,
                ("@serial", volumeSerialNumber), ("@path", path)).FirstOrDefault();
        }

        public void SetIgnoredFiles(List<string> fileIds, bool ignored)
        {
            foreach (var fileId in fileIds)
            {
                this.Execute("UPDATE SkippedFiles SET ignored = @ignored WHERE id = @id", ("@ignored", ignored ? 1 : 0), ("@id", long.Parse(fileId)));
            }
        }

        public void DeleteSkippedFile(VolumeInfo volumeInfo, string path)
        {
            this.Execute("DELETE FROM SkippedFiles WHERE serial = @serial AND path = @path", ("@serial", volumeInfo.VolumeSerialNumber), ("@path", path));
        }

        /// <summary>
        /// Deletes the volume's rows, from an attached database when dbName names one, and
        /// returns how many went.
        /// </summary>
        public int DeleteAllSkippedFiles(VolumeInfo volumeInfo, string dbName = null)
        {
            string table = string.IsNullOrEmpty(dbName) ? "SkippedFiles" : "[" + dbName.Replace("]", "") + "].SkippedFiles";
            return this.Execute("DELETE FROM " + table + " WHERE serial = @serial", ("@serial", volumeInfo.VolumeSerialNumber));
        }

        public string GetDriverLetterFromVolumeSerialNumber(string volumeSerialNumber)
        {
            using (var command = this.CreateCommand("SELECT driveletter FROM Volumes WHERE serial = @serial", ("@serial", volumeSerialNumber)))
            {
                return command.ExecuteScalar() as string;
            }
        }

        public IEnumerable<SkippedFileInfo> GetSkippedFiles(bool includeIgnored, VolumeInfo volumeInfo)
        {
            return this.GetSkippedFiles(-1, 0, null, false, includeIgnored, out _, volumeInfo);
        }

        /// <summary>
        /// One page of rows in path order, of one volume or of all when volumeInfo is null, whose
        /// path contains searchTerm. A limit below 0 reads every row.
        /// </summary>
        public IEnumerable<SkippedFileInfo> GetSkippedFiles(int limit, int offset, string searchTerm, bool resolveDriveLetters, bool includeIgnored, out bool hasMore, VolumeInfo volumeInfo)
        {
            string command = SelectColumns + " WHERE (@serial IS NULL OR f.serial = @serial) AND (@ignored = 1 OR f.ignored = 0)"
                + " AND (@search IS NULL OR f.path LIKE @search ESCAPE '\\') ORDER BY f.path LIMIT @limit OFFSET @offset";
            string search = string.IsNullOrEmpty(searchTerm) ? null : "%" + searchTerm.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            var files = this.Query(command, resolveDriveLetters, ("@serial", volumeInfo?.VolumeSerialNumber), ("@ignored", includeIgnored ? 1 : 0),
                ("@search", search), ("@limit", limit < 0 ? -1 : limit + 1), ("@offset", offset));

            hasMore = limit >= 0 && files.Count > limit;
            return hasMore ? files.Take(limit).ToList() : files;
        }

        public IEnumerable<SkippedFileInfo> GetIgnoredSkippedFiles(string volumeSerialNumber)
        {
            return this.Query(SelectColumns + " WHERE f.serial = @serial AND f.ignored = 1", false, ("@serial", volumeSerialNumber));
        }

        /// <summary>
        /// Carries the Ignored flags that the latest uploaded database holds (the user may have
        /// changed them since this backup began) over to the same files in the local database.
        /// </summary>
        public void MergeDatabase(string localDatabasePath, string latestDatabasePath)
        {
            using (var local = OpenConnection(localDatabasePath))
            using (var command = new SQLiteCommand(local))
            {
                command.CommandText = "ATTACH DATABASE @latest AS latest";
                command.Parameters.AddWithValue("@latest", latestDatabasePath);
                command.ExecuteNonQuery();

                command.Parameters.Clear();
                command.CommandText = "UPDATE main.SkippedFiles SET ignored = (SELECT l.ignored FROM latest.SkippedFiles l WHERE l.serial = main.SkippedFiles.serial AND l.path = main.SkippedFiles.path)"
                    + " WHERE EXISTS (SELECT 1 FROM latest.SkippedFiles l WHERE l.serial = main.SkippedFiles.serial AND l.path = main.SkippedFiles.path)";
                int merged = command.ExecuteNonQuery();

                command.CommandText = "DETACH DATABASE latest";
                command.ExecuteNonQuery();
                this.log.Info($"Merged the ignored flags of {merged} skipped files.", this);
            }
        }

        /// <summary>
        /// An open transaction that was not committed is rolled back.
        /// </summary>
        public void Dispose()
        {
            this.transaction?.Dispose();
            this.transaction = null;
            this.connection?.Dispose();
            this.connection = null;
        }

        private static SQLiteConnection OpenConnection(string databasePath)
        {
            string folder = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = databasePath, Version = 3 }.ToString());
            connection.Open();
            using (var command = new SQLiteCommand(CreateVolumes, connection))
            {
                command.ExecuteNonQuery();
                command.CommandText = CreateSkippedFiles;
                command.ExecuteNonQuery();
            }

            return connection;
        }

        private SQLiteCommand CreateCommand(string commandText, params (string Name, object Value)[] parameters)
        {
            if (this.connection == null)
            {
                throw new InvalidOperationException("The skipped files database is not open.");
            }

            var command = new SQLiteCommand(commandText, this.connection, this.transaction);
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            }

            return command;
        }

        private int Execute(string commandText, params (string Name, object Value)[] parameters)
        {
            using (var command = this.CreateCommand(commandText, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        private List<SkippedFileInfo> Query(string commandText, bool resolveDriveLetters, params (string Name, object Value)[] parameters)
        {
            var files = new List<SkippedFileInfo>();
            using (var command = this.CreateCommand(commandText, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string path = reader.GetString(2);
                    string driveLetter = reader.IsDBNull(6) ? null : reader.GetString(6);
                    files.Add(new SkippedFileInfo
                    {
                        Id = reader.GetInt64(0).ToString(),
                        VolumeSerialNumber = reader.GetString(1),
                        Path = resolveDriveLetters && !string.IsNullOrEmpty(driveLetter) ? driveLetter.TrimEnd('\\') + path : path,
                        LatestBackupVersion = new DateTime(reader.GetInt64(3), DateTimeKind.Utc),
                        Reason = (SkippedFileReason)reader.GetInt32(4),
                        Ignored = reader.GetInt32(5) != 0
                    });
                }
            }

            return files;
        }
    }
}
