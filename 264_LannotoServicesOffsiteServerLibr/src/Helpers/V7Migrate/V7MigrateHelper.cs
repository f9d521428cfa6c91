/*
 * Moves data from the older V6 SQLite databases into the V7 configuration and prepares one V6
 * virtual machine backup to be copied. Account migration runs through MigrateAccounts. It reads
 * the V6 config and credentials databases, turns repositories into backup locations, users into
 * accounts and user-repository pairs into links, then writes them in one unit of work guarded by a
 * global flag. Backup migration starts with IsV7MigrateRequired, which looks at the V7 history,
 * the newest V6 history entry and a marker file. The MigrateCheckResult it returns feeds
 * CheckMigrateFreeSpace, GetDescriptors and SaveMigrationSucceededFile. All members are static and
 * share a lazily created brand manager and a lock around use of the credentials database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using Lannoto.Base.Drives;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Backup.Constants;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Offsite;
using Lannoto.Contracts.Data.Primitives.Results;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Providers.BackupData.Helpers;
using Lannoto.Providers.Config.Backup;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Extensions;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Primitives;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.DataTransfer;
using Lannoto.Contracts.OffsiteServer.Data.Primitives.Results;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces.Services.DataTransfers;
using Lannoto.Contracts.Primitives.Results;
using Lannoto.Providers.Buses.Base;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.FileLevelRestore.OnePass;
using Lannoto.Providers.PathBuilders;

namespace Lannoto.Services.OffsiteServer.Library.Helpers.V7Migrate
{
    /// <summary>
    /// Has no instance state; concurrent callers share the brand manager and credentialsLocker, so
    /// every call path below goes through the same two static objects.
    /// </summary>
    public static class V7MigrateHelper
    {
        /// <summary>
        /// Held while a credentials database connection is opened, queried and disposed, both by
        /// GetUncRepositoryCredentials and by Getv6ConfigData, so only one thread at a time uses
        /// that database through this class.
        /// </summary>
        private static readonly object credentialsLocker = new object();
        private static IProductBrandManager productBrandManager;
        /// <summary>
        /// Created on first read with an empty string argument and reused after that; its
        /// CompanyName is one folder level in both V6 data paths and in every V6 backup path built
        /// below.
        /// </summary>
        private static IProductBrandManager ProductBrandManager
        {
            get
            {
                if (productBrandManager == null)
                    productBrandManager = new ProductBrandManager("");

                return productBrandManager;
            }
        }

        /// <summary>
        /// Rebuilt on every read from the machine's common application data folder, the company
        /// name and a fixed relative path; it holds the V6 repositories, users and VM backup rows
        /// that the queries below read.
        /// </summary>
        private static string V6ConfigDataPath
        {
            get
            {
                return Paths.CombineMultiple(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductBrandManager.CompanyName, @"LannotoHyperVWANProfile\Config\lannoto_wan_management.dat");
            }
        }

        /// <summary>
        /// Same base folder as the config database; it holds the domain, username and password rows
        /// read by GetUncRepositoryCredentials, keyed by ReferenceableID.
        /// </summary>
        private static string V6CredentialsDataPath
        {
            get
            {
                return Paths.CombineMultiple(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductBrandManager.CompanyName, @"LannotoHyperVWANProfile\Config\credentials.dat");
            }
        }


        /// <summary>
        /// Finds the V6 repository holding the given VM's backups and builds the folder path to
        /// them. Host is matched exactly and the VM id case-insensitively. Returns null, with
        /// repositoryId null and locationIsUnc false, when the config database is missing or no row
        /// matches. Any error while opening or reading is traced with the original exception and
        /// rethrown as a plain exception carrying only an error code.
        /// </summary>
        private static string GetV6BackupLocation(ILogProvider logger, string hostId, string vmId, out bool locationIsUnc, out string repositoryId)
        {
            try
            {
                string v6ConfigDataPath = V6ConfigDataPath;
                if (FileOp.Exists(v6ConfigDataPath))
                {
                    // get V6 dedup destionation
                    SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder { DataSource = v6ConfigDataPath };
                    using (SQLiteConnection conn = new SQLiteConnection(builder.ConnectionString) { ParseViaFramework = true })
                    {
                        conn.Open();

                        using (SQLiteCommand command = new SQLiteCommand(@"SELECT r.LastUsedDeviceID,
                                                                                r.Directory,
                                                                                r.RepositoryID,
                                                                                v.UserID,
                                                                                v.Host,
                       	                                                        v.VirtualMachineID,
                       	                                                        r.UNCPath
                                                                         FROM   VMBackups v,
                                                                                Repositories r
                                                                         WHERE  v.RepositoryID = r.RepositoryID
                                                                                AND    v.Host = @H
                                                                                AND    v.VirtualMachineID = @I COLLATE NOCASE", conn))
                        {
                            command.Parameters.AddWithValue("@H", hostId);
                            command.Parameters.AddWithValue("@I", vmId);

                            // Execute command
                            using (SQLiteDataReader dataReader = command.ExecuteReader())
                            {
                                // Returns from inside the first row, so when several rows match,
                                // the rest are never read.
                                while (dataReader.Read())
                                {
                                    // Column 6 is the UNC path; DBNull becomes null so that NULL
                                    // and an empty string both take the local branch below.
                                    string uncPath = dataReader.GetValue(6) == DBNull.Value ? null : dataReader.GetString(6);
                                    // Assigned before branching because both branches return it
                                    // through the out parameter.
                                    repositoryId = dataReader.GetString(2);

                                    if (string.IsNullOrEmpty(uncPath))
                                    {
                                        // if no UNC folder, then local V6 destination
                                        // PATH : LastUsedDeviceID\Directory\Lannoto\RepositoryId\UserId\Host\VirtualMachineId\~backupData.db
                                        string driveLastUsedPath = dataReader.GetString(0);
                                        // Gives the device id a trailing backslash before
                                        // combining, e.g. 'E:' becomes 'E:\', so the directory is
                                        // joined under the drive root.
                                        if (!driveLastUsedPath.EndsWith(@"\"))
                                            driveLastUsedPath += @"\";

                                        string backupLocation = Lannoto.Base.IO.Paths.CombineMultiple(driveLastUsedPath, dataReader.GetString(1), ProductBrandManager.CompanyName, repositoryId, dataReader.GetString(3), dataReader.GetString(4), dataReader.GetString(5));
                                        locationIsUnc = false;
                                        return backupLocation;
                                    }
                                    else
                                    {
                                        // PATH: UNC\Lannoto\RepositoryId\UserId\Host\VirtualMachineId\backupData.db
                                        string backupLocation = Lannoto.Base.IO.Paths.CombineMultiple(uncPath, ProductBrandManager.CompanyName, repositoryId, dataReader.GetString(3), dataReader.GetString(4), dataReader.GetString(5));
                                        locationIsUnc = true;
                                        return backupLocation;
                                    }
                                }
                                // this means no results
                                locationIsUnc = false;
                                repositoryId = null;
                                return null;
                            }
                        }
                    }


                }
                else
                {
                    // no V6 settings found.
                    locationIsUnc = false;
                    repositoryId = null;
                    return null;
                }

            }
            catch (Exception exc)
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetV6BackupLocation), "Unable to get backup location for HOST: " + hostId + " VMID: " + vmId, exc);
                // Only the code travels in the message; the host, VM id and original exception
                // appear only in the trace above.
                throw new Exception("ALTERR_OFFSITEMIGRATION_208");
            }

        }

        /// <summary>
        /// Builds a MigrateCheckResult from the V6 location and adds the newest successful V6
        /// history entry. Returns null when no V6 location exists. For a UNC location it first
        /// fetches the repository credentials and prepares the share, and it throws if either
        /// fails. The finally block releases the history manager's lock file whether reading
        /// succeeded or threw.
        /// </summary>
        private static MigrateCheckResult GetV6BackupHistory(ILogProvider logger, IOffsiteServerProviderFactory providerFactory, string clusterId, string vmId)
        {
            IBackupHistoryManager v6BackupHistoryManager = null;

            try
            {

                //Get hyper-v backup storage path from v6
                bool locationIsUnc;
                string repositoryId;
                // clusterId is passed as the host id that the query matches against
                // VMBackups.Host.
                string v6Location = GetV6BackupLocation(logger, clusterId, vmId, out locationIsUnc, out repositoryId);
                var result = new MigrateCheckResult()
                {
                    V6LocationIsUnc = locationIsUnc,
                    V6BackupLocation = v6Location,
                    V6RepositoryId = repositoryId
                };

                // The result built above is dropped here, so callers see null for 'no V6 backup'
                // rather than a result with an empty location.
                if (string.IsNullOrEmpty(v6Location))
                    return null;


                // The temporary folder provider is disposed when this block ends, after the
                // history has been read into the result.
                using (var disposableTempFolderProvider = providerFactory.GetIDisposableTempFolderProvider(logger, string.Empty, string.Empty))
                {
                    // if UNC path, 
                    // 1. check if V6 credentials available
                    // 2. Attempt to Access it
                    if (result.V6LocationIsUnc)
                        MakeSureUncIsAccessible(logger, providerFactory, result.V6RepositoryId, result.V6BackupLocation);
                    else
                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetV6BackupHistory), "Non-UNC path no further action required.");

                    // get v6 backup history
                    v6BackupHistoryManager = providerFactory.GetIBackupHistoryManagerInstance(v6Location, disposableTempFolderProvider.FolderPath, providerFactory.BackupPathProviderV6.BackupDataDbFileName, logger);
                    // Loads the V6 backup data before the history query; if a lock file is active
                    // afterwards, the finally block releases it.
                    v6BackupHistoryManager.GetBackupData(true);
                    // Asks for at most one DiskSuccess entry; FirstOrDefault leaves V6LastHistory
                    // null when there is none, which IsV7MigrateRequired treats as no V6 history.
                    IEnumerable<BackupHistory> v6BackupHistorys = v6BackupHistoryManager.GetLatestHistoryEntries(1, BaseResult.DiskSuccess, true, null);
                    result.V6LastHistory = v6BackupHistorys.FirstOrDefault();
                    return result;
                }

            }
            finally
            {
                // The null-conditional test covers a manager that was never created (early return
                // or exception) as well as one without an active lock.
                if (v6BackupHistoryManager?.IsLockFileActive == true)
                    v6BackupHistoryManager.UnlockBackupData();
            }
        }

        #region V6/V7 Migrate details check.
        /// <summary>
        /// Returns a result with MigrateRequired set only when all of these hold: the format is
        /// Version2, V7 has no successful history entry, V6 has one, and no marker file exists in
        /// the V6 location. Every other case returns null. V7 is checked first, so V6 databases and
        /// shares are touched only when V7 has nothing. Exceptions from the V6 lookup, such as
        /// missing credentials or an unreachable share, propagate to the caller.
        /// </summary>
        public static MigrateCheckResult IsV7MigrateRequired(ILogProvider logger, OffsiteCopyParameters copyParameters, IOffsiteServerProviderFactory providerFactory, IBackupHistoryManager v7HistoryManager, string clusterId, string vmId)
        {
            if (copyParameters.BackupVersionFormat == BackupVersionFormat.Version2)
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(IsV7MigrateRequired), $"Backup version is {copyParameters.BackupVersionFormat} ");

                // Step 1 : Check if v7 backup history exists
                BackupHistory lastV7History = v7HistoryManager.GetLatestHistoryEntries(1, BaseResult.DiskSuccess, false, null).FirstOrDefault();
                if (null == lastV7History)
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(IsV7MigrateRequired), $"No V7 backup history found");
                    // Step 2 : get v6 backup history
                    MigrateCheckResult result = GetV6BackupHistory(logger, providerFactory, clusterId, vmId);
                    if (null == result || null == result.V6LastHistory)
                    {
                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(IsV7MigrateRequired), $"No v6 backup history found");
                        return null;
                    }

                    // Step 3: check if we had previously marked file to specify that we had successfully migrated this backup
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(IsV7MigrateRequired), $"V6 backup history found, checking if migration was done before");
                    // The marker is written by SaveMigrationSucceededFile after an earlier run;
                    // while it exists, this V6 backup is not offered again even though V7 history
                    // is still empty.
                    if (MigrationSucceededFileExists(result))
                    {
                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(IsV7MigrateRequired), $"Migration was already performed");
                        return null;
                    }


                    // Step 4 : We need to migrate, get the backup details
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(IsV7MigrateRequired), $"Migration is required");
                    // This is the only path that sets MigrateRequired; the result also carries the
                    // V6 location, repository id and last history used by CheckMigrateFreeSpace
                    // and GetDescriptors.
                    result.MigrateRequired = true;
                    return result;
                }
                else
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(IsV7MigrateRequired), $"V7 backup history found, no migration required.");
                    return null;
                }
            }

            // backup type if V1 do nothing
            return null;
        }
        #endregion

        #region Checks if we have already done succeeded migrating a v6 backup
        /// <summary>
        /// The marker sits directly in the V6 backup folder of one VM; its name is 'V7Migration'
        /// with the friendly file extension appended.
        /// </summary>
        private static string GetMigrateSucceededFilePath(MigrateCheckResult result)
        {
            return Base.IO.Paths.CombineMultiple(result.V6BackupLocation, FriendlyFilesMoverHelpers.AppendFriendlyFileExtension("V7Migration"));
        }

        public static bool MigrationSucceededFileExists(MigrateCheckResult result)
        {
            return FileOp.Exists(GetMigrateSucceededFilePath(result));
        }
        #endregion

        #region Create Succeeded File to signify we have already done the migration succeesfully
        /// <summary>
        /// Creates an empty marker in the V6 backup location so that later IsV7MigrateRequired
        /// calls return null for this VM. A second call leaves the existing file as is and only
        /// logs it. Only the file's existence is checked, through MigrationSucceededFileExists.
        /// </summary>
        public static void SaveMigrationSucceededFile(MigrateCheckResult result, ILogProvider logger)
        {
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(SaveMigrationSucceededFile), $"Saving migration succeeded details file");
            string succeededFilePath = GetMigrateSucceededFilePath(result);

            if (MigrationSucceededFileExists(result))
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(SaveMigrationSucceededFile), $"File already exists {succeededFilePath}");
            }
            else
            {
                // The content is empty because nothing in this class reads it.
                TextWriter.WriteAllText(succeededFilePath, string.Empty);
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(SaveMigrationSucceededFile), $"Saving migration file complete");
            }
        }
        #endregion

        #region This part works with v6
        /// <summary>
        /// Reads the domain, username and password stored for a V6 repository id. If the
        /// credentials database is absent, it throws FileNotFoundException with an error code and
        /// the path. The helper is created under credentialsLocker and disposed before the lock is
        /// released, even when the overload below throws.
        /// </summary>
        private static LannotoTuple<string, string, string> GetUncRepositoryCredentials(string repositoryId, ILogProvider logger)
        {
            string v6CredentialsDataPath = V6CredentialsDataPath;
            if (!FileOp.Exists(v6CredentialsDataPath))
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetUncRepositoryCredentials), $"{v6CredentialsDataPath} was not found");
                // The message is an error code followed by '|^|' and the path; the other error
                // codes in this class append their arguments with the same separator.
                throw new System.IO.FileNotFoundException("ALTERR_OFFSITEMIGRATION_201|^|" + v6CredentialsDataPath);
            }
            else
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetUncRepositoryCredentials), $"Opening DB {v6CredentialsDataPath}");

                lock (credentialsLocker)
                {
                    using (V7MigrateCredentialsHelper credentialsHelper = new V7MigrateCredentialsHelper(logger, v6CredentialsDataPath, true))
                    {
                        return GetUncRepositoryCredentials(credentialsHelper.CredentialsDbConn, repositoryId, logger);
                    }

                }
            }
        }

        /// <summary>
        /// Works on a connection that is already open, so Getv6ConfigData can reuse one credentials
        /// connection for many lookups. ReferenceableID is matched case-insensitively. The tuple is
        /// (domain, username, password), with DBNull mapped to null. If no row matches, it throws
        /// InvalidOperationException with an error code and the id. Repository ids and user ids are
        /// both looked up through this method.
        /// </summary>
        private static LannotoTuple<string, string, string> GetUncRepositoryCredentials(SQLiteConnection conn, string repositoryId, ILogProvider logger)
        {
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetUncRepositoryCredentials), $"Getting credentials for repository {repositoryId}");
            using (SQLiteCommand command = new SQLiteCommand(@"SELECT ReferenceableID,
                                                                          Domain,
                                                                          Username,
                                                                          Password
                                                                   FROM   Credentials
                                                                   WHERE  ReferenceableID = @R COLLATE NOCASE", conn))
            {
                command.Parameters.AddWithValue("@R", repositoryId);

                // Execute command
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    // Returns from the first row, so further rows with the same id are ignored.
                    while (dataReader.Read())
                    {
                        string domain = SafeGetValue<string>(dataReader.GetValue(1));
                        string username = SafeGetValue<string>(dataReader.GetValue(2));
                        string password = SafeGetValue<string>(dataReader.GetValue(3));
                        return new LannotoTuple<string, string, string>(domain, username, password); ;
                    }

                    // this means no results
                    string error = $"Unable to get credentials for {repositoryId}";
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetUncRepositoryCredentials), error);
                    throw new InvalidOperationException("ALTERR_OFFSITEMIGRATION_200|^|" + repositoryId);
                }
            }
        }

        /// <summary>
        /// Turns the repository's stored credentials into a NetworkBackupLocation for the UNC path
        /// and asks the location pool manager to prepare it. A false result throws
        /// InvalidOperationException with the path and repository id. Credential lookup failures
        /// from GetUncRepositoryCredentials pass through unchanged.
        /// </summary>
        private static NetworkBackupLocation MakeSureUncIsAccessible(ILogProvider logger, IOffsiteServerProviderFactory providerFactory, string repositoryId, string uncPath)
        {
            LannotoTuple<string, string, string> credentials = GetUncRepositoryCredentials(repositoryId, logger);
            NetworkBackupLocation backupLocation = new NetworkBackupLocation
            {
                Credential = new NetworkCredential(string.Empty, credentials.Item2, credentials.Item3, credentials.Item1),
                UncPath = uncPath
            };

            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MakeSureUncIsAccessible), $"Prepare backup location {uncPath}");
            var isUncReady = providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider, logger, backupLocation, false, false);
            if (!isUncReady)
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MakeSureUncIsAccessible), $"Unable to share {uncPath} with repository id {repositoryId}");
                throw new InvalidOperationException("ALTERR_OFFSITEMIGRATION_202|^|" + uncPath + "|^|" + repositoryId);
            }

            return backupLocation;
        }

        /// <summary>
        /// Compares the target's free space with the FinalSize of the newest V6 history entry. It
        /// returns true when there is room and otherwise throws InvalidOperationException with both
        /// numbers, so it never returns false. For example, 500 free against a final size of 800
        /// throws with 800 then 500. Only network and local locations are handled.
        /// migrationDetails.V6LastHistory must be non-null, which every result from
        /// IsV7MigrateRequired satisfies.
        /// </summary>
        public static bool CheckMigrateFreeSpace(MigrateCheckResult migrationDetails, BackupLocation targetBackupLocation, ILogProvider logger)
        {
            ulong availableFreeSpace;
            string backupPath;
            ulong migrateSize;


            if (targetBackupLocation is NetworkBackupLocation)
            {
                backupPath = ((NetworkBackupLocation)targetBackupLocation).UncPath;
                // Only the second out value, the free space, is used; the first is discarded.
                NetworkUtil.GetUncDriveSizes(backupPath, out long unused, out long value);
                // checked turns a negative free-space value into an OverflowException instead of a
                // huge unsigned number.
                availableFreeSpace = checked((ulong)value);
            }
            else if (targetBackupLocation is LocalBackupLocation)
            {
                // The local location's string form is the path passed to the free-space query.
                backupPath = ((LocalBackupLocation)targetBackupLocation).ToString();
                availableFreeSpace = FreeSpace.GetFreeSpace(backupPath);
            }
            else
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(CheckMigrateFreeSpace), $"Unsupported backup location during migration: {targetBackupLocation.LocationType}");
                throw new InvalidOperationException(string.Format("ALTERR_OFFSITEMIGRATION_203|^|{0}", targetBackupLocation.LocationType));
            }

            // A negative FinalSize throws OverflowException in the same way rather than wrapping
            // around.
            migrateSize = checked((ulong)migrationDetails.V6LastHistory.FinalSize);
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(CheckMigrateFreeSpace), "Backup Path " + backupPath);
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(CheckMigrateFreeSpace), string.Format("FreeSpace available {0}", availableFreeSpace));
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(CheckMigrateFreeSpace), string.Format("Space required {0}", migrateSize));

            // Equal sizes count as enough space, e.g. 800 free for 800 required returns true.
            if (availableFreeSpace >= migrateSize)
                return true;
            else
            {
                string message = string.Format("Not Enough space: {0} / {1}", migrateSize, availableFreeSpace);
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(CheckMigrateFreeSpace), message);
                throw new InvalidOperationException(string.Format("ALTERR_OFFSITEMIGRATION_204|^|{0}|^|{1}", migrateSize, availableFreeSpace));
            }
        }

        /// <summary>
        /// Builds one source descriptor for each usable file of the newest V6 history entry and
        /// sums their original sizes into totalSize. The primary backup timestamp must be UTC and
        /// strictly later than backupTimeStamp; otherwise V7MigrateIncorrectVerionException is
        /// thrown before any file is examined. Each descriptor holds a factory that opens a
        /// OnePassStream over the file's restore database only when it is called, using the given
        /// migration password. totalSize is 0 when no file qualifies.
        /// </summary>
        public static IList<ISourceDescriptor> GetDescriptors(BackupDescriptor backupDescriptor, MigrateCheckResult result, IOffsiteServerProviderFactory providerFactory, ILogProvider logger, string v7MigrationPassword, DateTime backupTimeStamp, out long totalSize)
        {
            List<ISourceDescriptor> sources = new List<ISourceDescriptor>();
            totalSize = 0;

            // A Local or Unspecified timestamp fails whatever its value, and a UTC primary
            // timestamp equal to the V6 one also fails because the check is not strictly greater.
            if (backupDescriptor.BackupTimestamp.Kind != DateTimeKind.Utc || backupDescriptor.BackupTimestamp <= backupTimeStamp)
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), "Primary backup version is smaller or equal to V6 Migrate backup version.");
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"Primary backup kind: {backupDescriptor.BackupTimestamp.Kind}");
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"Primary backup version: {backupDescriptor.BackupTimestamp}");
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"V6 backup version: {backupTimeStamp}");
                // The exception carries both timestamps as values as well as the coded message.
                throw new V7MigrateIncorrectVerionException(backupDescriptor.BackupTimestamp, backupTimeStamp, $"ALTERR_OFFSITEMIGRATION_205|^|{backupDescriptor.BackupTimestamp}|^|{backupTimeStamp}");
            }


            // A single factory instance is shared by every stream the descriptors below create.
            var providerFactoryV7 = new ProviderFactoryV7Migrate();

            // Only the files of the newest successful V6 entry, as stored by GetV6BackupHistory,
            // are considered.
            foreach (BackupFile file in result.V6LastHistory.Files)
            {
                // Filter the wrong type of files
                if (file.Excluded)
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"File is excluded {file.BackupFileName}");
                    continue;
                }

                // This filter and the two after it, along with the exclusion check above, decide
                // by file name or flag alone; a filtered file adds nothing to totalSize.
                if (file.BackupFileName.IsConfigFile())
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"File is configuration file {file.BackupFileName}");
                    continue;
                }

                if (file.BackupFileName.IsRuntimeFile())
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"File is runtime file {file.BackupFileName}");
                    continue;
                }

                if (file.BackupFileName.IsIsoFile())
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"File is ISO file {file.BackupFileName}");
                    continue;
                }

                providerFactory.PathTimestampProvider.GetDateTimeExtension(file.VersionTimestamp);
                // The restore database name is derived from the backup file name, and the file
                // lives in that entry's DirectoryIdentifier subfolder of the V6 location.
                string restoreFileName = BackupFileTypes.Delta_RestoreDB(file.BackupFileName);
                string restoreFilePath = Paths.CombineMultiple(result.V6BackupLocation, file.DirectoryIdentifier, restoreFileName);
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"Preparing File {restoreFilePath}");

                // skip if we cannot find the restoreFile as it might be missing. We just log it
                if (!FileOp.Exists(restoreFilePath))
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"File does not exist {restoreFilePath}");

                    // A missing restore file for a virtual disk aborts the whole call with an
                    // error code naming the file. Any other missing file is only logged and
                    // skipped.
                    if (file.BackupFileName.IsFileHyperVDisk() || file.BackupFileName.IsFileVmwareDisk())
                    {
                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetDescriptors), $"File {file.BackupFileName} is a disk");
                        throw new Exception($"ALTERR_OFFSITEMIGRATION_207|^|{file.BackupFileName}");
                    }
                    else
                    {
                        continue;
                    }
                }


                // The BackupFile from the V6 history is changed in place: its working path now
                // points at the restore database and PreviousTimestamp is cleared.
                file.TemporaryWorkingBackupFullPath = restoreFilePath;
                file.PreviousTimestamp = null;

                // The lambda captures the loop's file; since C# 5 each foreach iteration has its
                // own variable, so every descriptor uses its own file's ID and timestamp.
                SourceDescriptor src = new SourceDescriptor(file, (string backupFilePath) =>
                {
                    // The version timestamp is formatted with hyphens in place of colons between
                    // the hour, minute and second parts.
                    return new OnePassStream(providerFactoryV7, logger, file.ID, backupFilePath, file.VersionTimestamp.ToString("yyyy-MM-dd HH-mm-ss"), v7MigrationPassword, 32);
                });

                sources.Add(src);
                // Sums OriginalSize, which differs from the FinalSize that CheckMigrateFreeSpace
                // compares against free space.
                totalSize += file.OriginalSize;
            }

            return sources;
        }

        /// <summary>
        /// Returns the subfolder named tempMigrateName under the temporary folder, creating it only
        /// when absent, so repeated calls with the same name share one folder.
        /// </summary>
        public static string GetWorkingDirectory(ILogProvider logger, IDisposableTemporaryFolderProvider temporaryFolderProvider, string tempMigrateName)
        {
            string workingDirectory = Paths.Combine(temporaryFolderProvider.FolderPath, tempMigrateName);
            if (!FolderOp.Exists(workingDirectory))
            {
                FolderOp.Create(workingDirectory);
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(GetWorkingDirectory), $"Created migrate temp folder at {workingDirectory}");
            }

            return workingDirectory;
        }
        #endregion

        #region V6 Migration
        /// <summary>
        /// Returns the converted V6 configuration only when both the config and credentials
        /// databases exist and at least one of locations, accounts or links is non-empty; every
        /// other case logs and returns null. MigrateAccounts takes null to mean there is nothing to
        /// migrate. Errors raised while reading are not caught here.
        /// </summary>
        private static V6MigrateConfig Checkv6ConfigDataAvailable(ILogProvider logger)
        {
            string v6ConfigDataPath = V6ConfigDataPath; ;
            string v6CredentialsDataPath = V6CredentialsDataPath;

            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Checkv6ConfigDataAvailable), $"Starting v6 get data");
            if (FileOp.Exists(v6ConfigDataPath))
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Checkv6ConfigDataAvailable), $"V6 config DB found");
                if (FileOp.Exists(v6CredentialsDataPath))
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Checkv6ConfigDataAvailable), $"Credential db found");
                    V6MigrateConfig v6Config = Getv6ConfigData(logger, v6ConfigDataPath, v6CredentialsDataPath);
                    // All three collections empty is handled the same way as having no V6
                    // databases.
                    if (!v6Config.BackupLocations.Any() && !v6Config.UserAccounts.Any() && !v6Config.UserAccountLocations.Any())
                    {
                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Checkv6ConfigDataAvailable), $"No v6 data found");
                    }
                    else
                    {
                        return v6Config;
                    }

                }
                else
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Checkv6ConfigDataAvailable), $"Credential DB not found");
                }

            }
            else
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Checkv6ConfigDataAvailable), $"V6 config DB found not found");
            }

            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Checkv6ConfigDataAvailable), $"v6 get data done");
            return null;
        }



        /// <summary>
        /// Opens the config database and then, under credentialsLocker, the credentials database,
        /// and reads three parts in a fixed order. Locations come first because user-location links
        /// are translated through the repository-id-to-location dictionary they produce. Both
        /// connections stay open until all three reads finish. A missing credentials row throws and
        /// aborts the whole read.
        /// </summary>
        private static V6MigrateConfig Getv6ConfigData(ILogProvider logger, string configPath, string credentialsPath)
        {

            V6MigrateConfig v6MigrateConfig = new V6MigrateConfig();


            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder { DataSource = configPath };
            using (SQLiteConnection connConfig = new SQLiteConnection(builder.ConnectionString) { ParseViaFramework = true })
            {
                connConfig.Open();


                lock (credentialsLocker)
                {
                    // Created inside the lock and disposed before it is released, so the lock
                    // covers the whole use of the credentials connection.
                    using (V7MigrateCredentialsHelper credentialsHelper = new V7MigrateCredentialsHelper(logger, credentialsPath, true))
                    {
                        Dictionary<string, BackupLocation> convertedLocations = Getv6BackupLocations(logger, connConfig, credentialsHelper.CredentialsDbConn);
                        // Only the converted locations are kept in the result; the repository-id
                        // keys are needed just for the link translation below.
                        v6MigrateConfig.BackupLocations = convertedLocations.Values;

                        v6MigrateConfig.UserAccounts = Getv6UserAccounts(logger, connConfig, credentialsHelper.CredentialsDbConn);

                        // Receives the dictionary rather than the credentials connection because a
                        // link needs only the new location ID.
                        v6MigrateConfig.UserAccountLocations = Getv6UserAccountsLocations(logger, connConfig, convertedLocations);

                        return v6MigrateConfig;
                    }
                }
            }
        }

        /// <summary>
        /// Converts each V6 repository linked to a non-localuser user into a V7 location, keyed by
        /// V6 repository id. A repository shared by several users appears in several rows, and
        /// only its first row is converted.
        /// </summary>
        private static Dictionary<string, BackupLocation> Getv6BackupLocations(ILogProvider logger, SQLiteConnection connConfig, SQLiteConnection connCredentials)
        {
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6BackupLocations), $"Starting");
            Dictionary<string, BackupLocation> v6BackupsLocations = new Dictionary<string, BackupLocation>();

            #region Getting Backup Location
            // LOCATION Phase                                            
            using (SQLiteCommand command = new SQLiteCommand(@"SELECT r.RepositoryID,
                                                                          r.Name,
                                                                          r.Quota,
                                                                          r.Description,
                                                                          r.FileSystem,
                                                                          r.Directory,
                                                                          r.Size,
                                                        		          r.UNCPath,
                                                        		          r.VolumeName,
                                                        		          r.VolumeSerialNumber,
                                                        		          r.LastUsedDeviceID,
                                                        		          r.Priority,
                                                        		          r.PriorityDay,
                                                        		          u.displayname
                                                                   FROM   Repositories r,
                                                                          Users u,
                                                                          UsersRepositories ur
                                                                   WHERE   ur.RepositoryID = r.RepositoryID
                                                                     AND     ur.UserID = u.UserID
                                                                     AND     NOT (u.Displayname = 'localuser' COLLATE NOCASE) ", connConfig))
            {
                // Execute command
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        // repository id columns
                        string repoId = dataReader.GetString(0);
                        // Besides keeping the first row per repository, this check keeps the Add
                        // call below from throwing on a repeated key.
                        if (v6BackupsLocations.ContainsKey(repoId))
                            continue;

                        // V7 do not support a locations name and quota, but we need it for error reporting - name is last part of path, quota is not something we use in v6
                        string repoName = SafeGetValue<string>(dataReader.GetValue(1));
                        string repoQuota = SafeGetValue<string>(dataReader.GetValue(2));


                        // V6 cannot set description, so default values is null. We keep the value we read so that the admin is aware of it in the logs, but not copied to v7:
                        string repoDescription = SafeGetValue<string>(dataReader.GetValue(3));


                        // V7 does not know of file system, it keeps the information in the drive info
                        string repoFileSystem = SafeGetValue<string>(dataReader.GetValue(4));


                        // V6 stores the locaiton in path. V7 stores in the selected drive path, so we need to convert the path to the selected drive and keep the sub folder
                        string repoBackupFolder = SafeGetValue<string>(dataReader.GetValue(5));

                        // V7 does not store size of location, it gets them from the drive info, ignored here
                        string repoBackupSize = SafeGetValue<string>(dataReader.GetValue(6));

                        // if this is set then it is an UNC path
                        string repoUncFolder = SafeGetValue<string>(dataReader.GetValue(7));

                        // unused in V7 - only the UNC path was migrated across, so we have it in the description above.
                        // volume name is never set in v6
                        string repoVolumeName = SafeGetValue<string>(dataReader.GetValue(8));

                        // V7 does not keep volume serial as a column, but list of know serials on the drive object
                        string repoVolumeSerial = SafeGetValue<string>(dataReader.GetValue(9));

                        // Not used in V7, ignored
                        string repoLastUsedDeviceId = SafeGetValue<string>(dataReader.GetValue(10));

                        // not used in V7, ignored
                        int repoPriority = dataReader.GetInt32(11);

                        // not used in V7, ignored
                        string repoPriorityDay = SafeGetValue<string>(dataReader.GetValue(12));

                        // just making sure
                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6BackupLocations), $"Processing Repository {repoId}");

                        // Every converted location gets a new GUID as its ID on each run, so the
                        // IDs are not stable between runs.
                        BackupLocation convertedLocation;
                        // A non-empty description gets exactly one trailing backslash and an empty
                        // one becomes null, e.g. 'abc' becomes 'abc\' while 'abc\' stays as is.
                        string modifiedDescription = string.IsNullOrEmpty(repoDescription) ? null : repoDescription.EndsWith(@"\") ? repoDescription : repoDescription + @"\"; // convert for output

                        // A NULL or empty UNC column selects a local location; any other value
                        // selects a network location.
                        if (string.IsNullOrEmpty(repoUncFolder))
                        {
                            // Convert to local
                            // PATHS has trailing '\', v7 has no trailing, but path exists calls can sort it if incorrect
                            long.TryParse(repoBackupSize, out long size);
                            // Follows the description's rule: empty becomes null and a non-empty
                            // folder gets one trailing backslash. The size above is 0 when the
                            // text does not parse, including when it is null. Name and DeviceId
                            // both take the last used device id.
                            string modifiedDirectory = (string.IsNullOrEmpty(repoBackupFolder)) ? null : repoBackupFolder.EndsWith(@"\") ? repoBackupFolder : repoBackupFolder + @"\"; // V6 sets directory to empty for NULL references

                            // Create Id for Drives
                            convertedLocation = new LocalBackupLocation
                            {
                                ID = Guid.NewGuid().ToString(),
                                Description = modifiedDescription,
                                BackupLocationPoolId = string.Empty,
                                DeviceId = repoLastUsedDeviceId,
                                Directory = modifiedDirectory,
                                Name = repoLastUsedDeviceId,
                                FileSystem = repoFileSystem,
                                LastUsedDeviceId = repoLastUsedDeviceId,
                                Size = (long)size,
                                VolumeName = repoVolumeName,
                                VolumeSerialNumber = repoVolumeSerial
                            };
                        }
                        else
                        {
                            // remove trailing slash for output
                            string modifiedUncFolder = (repoUncFolder.EndsWith(@"\")) ? repoUncFolder.TrimEnd(new[] { '\\' }) : repoUncFolder;

                            // Convert to UNC Path. Get login credentials
                            LannotoTuple<string, string, string> repoCredentials = GetUncRepositoryCredentials(connCredentials, repoId, logger);
                            // Credentials are keyed by the V6 repository id; a repository without
                            // a credentials row throws and aborts reading the whole configuration.
                            // The credential gets its own new GUID as its first argument.
                            NetworkCredential convertedCredentials = new NetworkCredential(Guid.NewGuid().ToString(), repoCredentials.Item2, repoCredentials.Item3, repoCredentials.Item1);
                            // TrimEnd removes every trailing backslash, so '\\srv\share\\' and
                            // '\\srv\share\' both become '\\srv\share'.
                            convertedLocation = new NetworkBackupLocation
                            {
                                ID = Guid.NewGuid().ToString(),
                                Description = modifiedDescription,
                                UncPath = modifiedUncFolder,
                                Credential = convertedCredentials
                            };
                        }

                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6BackupLocations), $"Adding Repository : {repoId}");
                        // Keyed by the V6 repository id so that Getv6UserAccountsLocations can map
                        // each link to the new location ID.
                        v6BackupsLocations.Add(repoId, convertedLocation);

                    }
                }
            }

            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6BackupLocations), $"Done");
            return v6BackupsLocations;
            #endregion

        }



        /// <summary>
        /// Builds one credential for each row of Users, including 'localuser', since this query has
        /// no filter. Each user id is looked up in the credentials database, and a user without a
        /// credentials row throws.
        /// </summary>
        private static IEnumerable<Credential> Getv6Credentials(ILogProvider logger, SQLiteConnection connConfig, SQLiteConnection connCredentials)
        {

            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6Credentials), $"Starting");
            List<Credential> credentials = new List<Credential>();
            using (SQLiteCommand command = new SQLiteCommand(@"SELECT UserID,
                                                                          DisplayName
                                                                   FROM   Users ", connConfig))
            {
                // Execute command
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        string userID = dataReader.GetString(0);
                        dataReader.GetString(1);

                        LannotoTuple<string, string, string> credentialDetails = GetUncRepositoryCredentials(connCredentials, userID, logger);

                        UserAccountCredential credentialConverted = new UserAccountCredential(userID, credentialDetails.Item2, credentialDetails.Item3, Lannoto.Contracts.Data.Config.HashType.NTLMHashLastCheck, 0, true);
                        credentials.Add(credentialConverted);
                    }
                }
            }
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6Credentials), $"Done");
            return credentials;
        }

        /// <summary>
        /// Converts each non-localuser V6 user linked to at least one repository into an active V7
        /// account with its credentials and quota. The left joins give one row per user-repository
        /// pair, or a single row with a NULL repository for a user with none. Users without a
        /// repository are logged and skipped. A linked user with no credentials row throws.
        /// </summary>
        private static IEnumerable<UserAccount> Getv6UserAccounts(ILogProvider logger, SQLiteConnection connConfig, SQLiteConnection connCredentials)
        {

            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6UserAccounts), $"Starting");
            List<UserAccount> users = new List<UserAccount>();
            using (SQLiteCommand command = new SQLiteCommand(@"SELECT     u.UserID,
                                                                           u.DisplayName,
                                                                           u.Quota,
                                                        		           r.RepositoryId
                                                                   FROM       Users u
                                                                   LEFT JOIN  UsersRepositories ur ON
                                                                         u.UserID = ur.UserID
                                                                   LEFT JOIN  Repositories r ON
                                                                         ur.RepositoryId = r.RepositoryId
                                                                   WHERE      NOT (u.Displayname = 'localuser' COLLATE NOCASE) ", connConfig))
            {
                // Execute command
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        string userID = dataReader.GetString(0);
                        // Compares only against accounts already added, so a skipped row with no
                        // repository does not hide a later row for the same user.
                        if (users.Any(a => a.ID == userID))
                            continue;
                        string userDisplayName = dataReader.GetString(1);
                        int userQuota;
                        // A quota that does not parse leaves userQuota at 0.
                        int.TryParse(dataReader.GetString(2), out userQuota);
                        // Not relevant as we do not migrate Windows auth users
                        bool isNullRepositoryId = !(dataReader.GetValue(3) == DBNull.Value);

                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6UserAccounts), $"Processing UserID:{userID} || DisplayName:{userDisplayName}");

                        if (isNullRepositoryId)
                        {
                            // The same Credentials lookup used for repositories is keyed here by
                            // the user id, which also becomes the V7 account ID below.
                            LannotoTuple<string, string, string> credentialDetails = GetUncRepositoryCredentials(connCredentials, userID, logger);
                            UserAccountCredential convertedCredential = new UserAccountCredential(userID, credentialDetails.Item2, credentialDetails.Item3, Lannoto.Contracts.Data.Config.HashType.NTLMHashLastCheck, 0, false);

                            UserAccount convertedUserAccount = new UserAccount
                            {
                                Credentials = convertedCredential,
                                DisplayName = userDisplayName,
                                ID = userID,
                                StorageQuota = userQuota,
                                Active = true,
                            };
                            users.Add(convertedUserAccount);
                        }
                        else
                        {
                            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6UserAccounts), $"Skipping UserID:{userID} || DisplayName:{userDisplayName} || Quota:{userQuota}");
                        }
                    }
                }
            }

            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6UserAccounts), $"Done");
            return users;

        }


        /// <summary>
        /// Pairs each non-localuser user id with the new V7 ID of a repository it is linked to,
        /// using the dictionary from Getv6BackupLocations. Every link must resolve: a repository id
        /// absent from the dictionary throws with an error code. Both queries apply the same
        /// localuser filter, so this happens when a link names a repository missing from the
        /// Repositories table.
        /// </summary>
        private static IEnumerable<LannotoTuple<string, string>> Getv6UserAccountsLocations(ILogProvider logger, SQLiteConnection connConfig, Dictionary<string, BackupLocation> convertedLocations)
        {
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6UserAccountsLocations), $"Starting");
            List<LannotoTuple<string, string>> locations = new List<LannotoTuple<string, string>>();
            using (SQLiteCommand command = new SQLiteCommand(@"SELECT ur.UserID,
                                                                         ur.RepositoryId
                                                                  FROM   UsersRepositories ur,
                                                                         Users u
                                                                  WHERE  ur.UserID = u.UserID AND NOT (u.Displayname = 'localuser' COLLATE NOCASE) ", connConfig))
            {
                // Execute command
                using (SQLiteDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        string accountId = dataReader.GetString(0);
                        string repositoryId = dataReader.GetString(1);
                        if (convertedLocations.TryGetValue(repositoryId, out BackupLocation convertedBackupLocation))
                        {

                            // Item1 is the V6 user id, used as the V7 account ID, and Item2 is the
                            // freshly generated location ID.
                            LannotoTuple<string, string> location = new LannotoTuple<string, string>(accountId, convertedBackupLocation.ID);
                            locations.Add(location);
                        }
                        else
                        {
                            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6UserAccountsLocations), $"Unable to find backup location for repository id " + repositoryId);
                            throw new Exception("ALTERR_OFFSITEMIGRATION_206|^|" + repositoryId);
                        }
                    }
                }
            }
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(Getv6UserAccountsLocations), $"Done");
            return locations;

        }






        /// <summary>
        /// Drops local locations whose LastUsedDeviceId is null or empty, then the links pointing
        /// at them, then each account that had at least one such link; network locations are always
        /// kept. Returns how many locations were dropped, and readConfig is left untouched when
        /// that is 0. Example: local A without a device id, B with one, and user U linked only to
        /// A. A, the U–A link and U are removed, and 1 is returned.
        /// </summary>
        private static int RemoveDeviceIdEmpty(ILogProvider logger, V6MigrateConfig readConfig)
        {

            List<string> removedLocations = new List<string>();
            List<BackupLocation> convertToV7 = new List<BackupLocation>();
            foreach (BackupLocation location in readConfig.BackupLocations)
            {
                if (location is LocalBackupLocation v6BackupLocationFilter && string.IsNullOrEmpty(v6BackupLocationFilter.LastUsedDeviceId))
                {
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(RemoveDeviceIdEmpty), $"Removing location: {v6BackupLocationFilter.ID}, DIRECTORY: {v6BackupLocationFilter.Directory}, SERIALNO: {v6BackupLocationFilter.VolumeSerialNumber}");
                    removedLocations.Add(v6BackupLocationFilter.ID);
                }
                else
                {
                    convertToV7.Add(location);
                }
            }

            // remove unused backup location links from user accounts 
            if (removedLocations.Count > 0)
            {
                // The location list is replaced only when something was removed.
                readConfig.BackupLocations = convertToV7;
                var convertToV7UserBackupLocations = new List<LannotoTuple<string, string>>();
                var userIDToBeRemoved = new List<string>();
                foreach (var userAccountLocation in readConfig.UserAccountLocations)
                {
                    // Item2 is the new location ID, the same value collected in removedLocations.
                    if (removedLocations.Contains(userAccountLocation.Item2))
                    {
                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(RemoveDeviceIdEmpty), $"Removing User Account Location:: USERID: {userAccountLocation.Item1}, LOCATIONID: {userAccountLocation.Item2}");
                        userIDToBeRemoved.Add(userAccountLocation.Item1);
                    }
                    else
                    {
                        convertToV7UserBackupLocations.Add(userAccountLocation);
                    }
                }
                readConfig.UserAccountLocations = convertToV7UserBackupLocations;

                // remove users that are not linked to any locations
                var convertToV7Accounts = new List<UserAccount>();
                foreach (var userAccount in readConfig.UserAccounts)
                {
                    // A user is dropped if any of its links was removed above, matched by account
                    // ID.
                    if (userIDToBeRemoved.Contains(userAccount.ID))
                    {
                        logger.Trace(nameof(V7MigrateHelper) + "." + nameof(RemoveDeviceIdEmpty), $"Removing UserAccount:: ACCOUNTID:{userAccount.ID}, DISPLAYNAME: {userAccount.DisplayName}, CREDENTIALID: {userAccount.Credentials.ID}, CREDENTIALTYPE: {userAccount.Credentials.CredentialType}");
                    }
                    else
                    {
                        convertToV7Accounts.Add(userAccount);
                    }
                }
                readConfig.UserAccounts = convertToV7Accounts;
            }

            return removedLocations.Count;
        }

        #endregion

        #region Save data onto V7
        /// <summary>
        /// Runs the V6 account migration at most once per configuration store, guarded by
        /// V7MigrateAccountGlobal. When the flag is unset it reads and filters V6 data, creates
        /// locations, accounts and links, sets the flag, and adds the warning flag if locations
        /// were dropped. With no V6 data it sets the flag and the seen flag instead. On any
        /// exception the flag and warning flag are set through a fresh context, so a failed
        /// migration is not attempted again; the failure is logged rather than rethrown.
        /// </summary>
        public static void MigrateAccounts(IConfigProvider configProvider, ILogProvider logger)
        {
            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Migrating v6 config to v7 start");
            try
            {
                using (IConfigContext dbContext = configProvider.DbContext)
                {
                    using (IConfigUow unit = dbContext.CreateUnitOfWork(false))
                    {
                        // Read through the same unit of work that later sets it.
                        var migrateAccountGlobal = unit.Globals.GetState(Constants.V7MigrateAccountGlobal);

                        if (migrateAccountGlobal)
                        {
                            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Migration already performed");
                        }
                        else
                        {
                            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Migration is required");
                            logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Checking if V6 database is available");


                            V6MigrateConfig readConfig = Checkv6ConfigDataAvailable(logger);

                            if (readConfig != null)
                            {
                                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"V6 database found, performing migration");

                                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Removing locations with LastUsedDeviceID empty");
                                // Runs before anything is created, so dropped locations, links and
                                // accounts never reach the store.
                                int removedLocations = RemoveDeviceIdEmpty(logger, readConfig);
                                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Removed {removedLocations} locations");

                                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Migrating backup locations");
                                // Locations and accounts are created before the links, which refer
                                // to both by ID.
                                unit.BackupLocations.Create(readConfig.BackupLocations);

                                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Migrating user accounts");
                                unit.UserAccounts.Create(readConfig.UserAccounts);

                                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Linking backup locations to user accounts");
                                // Item1 is the account ID and Item2 the location ID, as built by
                                // Getv6UserAccountsLocations.
                                foreach (var userLocation in readConfig.UserAccountLocations)
                                {
                                    unit.UserAccountLocations.LinkBackupLocationToUserAccount(userLocation.Item1, userLocation.Item2);
                                }

                                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Marking V6 migration completed");
                                // Set before SaveChanges so the flag is saved in the same call as
                                // the migrated data.
                                unit.Globals.Set(Constants.V7MigrateAccountGlobal, true);

                                if (removedLocations > 0)
                                {
                                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Some locations were removed marking as warning");
                                    unit.Globals.Set(Constants.V7MigrateAccountWarningGlobal, true);
                                }
                                
                            }
                            else
                            {
                                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"V6 database not found, marking as performed and seen");
                                unit.Globals.Set(Constants.V7MigrateAccountGlobal, true);

                                // The seen flag is set only on this branch; a real migration
                                // leaves it as it was.
                                unit.Globals.Set(Constants.V7MigrateAccountSeen, true);
                            }


                            // Commits what was done through this unit; an exception earlier goes
                            // to the catch without this call being made.
                            unit.SaveChanges();
                        }

                    }
                }
            }
            catch (Exception ex)
            {

                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), ex);

                try
                {
                    // A new context and unit are used because the first ones were disposed when
                    // the exception left their using blocks.
                    using (IConfigContext dbContext = configProvider.DbContext)
                    {
                        using (IConfigUow unit = dbContext.CreateUnitOfWork(false))
                        {

                            // Marks the migration done and raises the warning flag, so the next
                            // run skips it instead of meeting the same failure.
                            unit.Globals.Set(Constants.V7MigrateAccountGlobal, true);
                            unit.Globals.Set(Constants.V7MigrateAccountWarningGlobal, true);
                            unit.SaveChanges();

                        }
                    }
                }
                catch (Exception exNested)
                {
                    // A failure while setting the flags is only logged, so the original exception
                    // is not followed by a second one from here.
                    logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Error while updated Warning flag", exNested);
                }
            }
            finally
            {
                logger.Trace(nameof(V7MigrateHelper) + "." + nameof(MigrateAccounts), $"Migrating v6 config to v7 done");
            }


        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Maps DBNull to default(T), which is null for string, and otherwise casts; a value of
        /// another type, such as an integer read as a string, throws InvalidCastException.
        /// </summary>
        private static T SafeGetValue<T>(object inputvalue)
        {
            if (inputvalue == DBNull.Value)
                return default(T);
            else
                return (T)inputvalue;

        }
        #endregion
    }
}
