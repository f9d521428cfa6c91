/*
 * Base for managers that keep a database file. It holds the directory, the file name, the database
 * provider and a logger for subclasses, and it derives the file's full path and whether that file
 * exists from the two name parts.
 */
using System.IO;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.BackupData.Managers
{
    public abstract class BaseBackupDataManager
    {
        private string _databaseDirectory;
        private string _databaseFileName;

        protected ILogProvider Logger;

        protected bool DatabaseExists
        {
            get { return FileOp.Exists(DatabaseLocation); }
        }

        protected IDatabase Database { get; set; }

        protected string DatabaseFileName
        {
            get { return _databaseFileName; }
            set { _databaseFileName = value; }
        }

        protected string DatabaseDirectory
        {
            get { return _databaseDirectory; }
            set { _databaseDirectory = value; }
        }

        protected string DatabaseLocation
        {
            // Recomputed on each read, so changing DatabaseDirectory or DatabaseFileName moves it.
            // Path.Combine throws if either part is null.
            get { return Path.Combine(DatabaseDirectory, DatabaseFileName); }
        }

        protected BaseBackupDataManager(IDatabase databaseProvider, string databaseDirectory, string databaseFilename, ILogProvider logger)
        {
            DatabaseDirectory = databaseDirectory;
            DatabaseFileName = databaseFilename;
            // A null logger is replaced, so subclasses can log without null checks.
            Logger = logger ?? new BlankLogProvider();
            Database = databaseProvider;
        }
    }
}
