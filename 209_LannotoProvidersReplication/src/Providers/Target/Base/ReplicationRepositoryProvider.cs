/*
 * Manages the on-disk replication repository of one VM. It covers the folder tree, a per-VM
 * replication database, and chains of disk and config files, one set per version. Construction
 * ensures the folders and database exist, opens a thread-local database connection, takes the
 * database lock for the open mode, and finishes any reset that was interrupted earlier. AddVersion
 * stages a new version in the database and creates its files inside one transaction, leaving State
 * at Updating. CommitVersion then moves and CRC-checks the uploaded mapping, partially commits,
 * lets the subclass finalize the files, fully commits, rebuilds the live folder and prunes old
 * mappings. Every database access goes through the `lock (dbPath)` monitor, and folder creation
 * shared with other processes is serialized by exclusive `replicationlock.dat` files.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Common.Compression;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Deduplication.Data;
using Lannoto.Providers.OptionSupport;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Stores;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Ground.Providers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Lannoto.Providers.Replication.Providers.Target.Base
{
    /// <summary>
    /// Base class for the target side of replication. Subclasses supply disk creation, file
    /// finalization, abort, rollback and attach/detach. This class owns the database lifetime,
    /// version bookkeeping and folder layout, and calls into those abstract members at fixed points
    /// of AddVersion and CommitVersion.
    /// </summary>
    internal abstract class ReplicationRepositoryProvider : IDisposable
    {
        /// <summary>
        /// Key pattern:
        /// 1. Do not acquire a new lock on db path or tempFileTracker until lock on volatile data has been released
        /// 2. Acquire all locks in the order shown below
        /// </summary>
        #region Volatile data
        protected static readonly TimeSpan deleteWait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Static, so it serializes repository-root creation across every instance in the process,
        /// not just within one provider.
        /// </summary>
        protected static readonly object repositoryCreateLockObject = new object();
        #endregion

        #region Fixed volatile data
        /// <summary>
        /// Fixed at construction. Only Add mode permits the mutating members (AddVersion,
        /// CommitVersion, ChainLength set, MappingCrc, Destroy); they throw otherwise. The same
        /// mode is passed to AcquireLock and ReleaseLock.
        /// </summary>
        protected readonly ReplicationOpenMode mode;

        /// <summary>
        /// A thread local repo connection. Each thread gets its own.
        /// </summary>
        protected ThreadLocalDisposables<ReplicationDatabase> dbConnections;

        /// <summary>
        /// Path to the database
        /// </summary>
        protected readonly string dbPath;

        /// <summary>
        /// Invoked afresh on every read of the hyperVRestoreOperations property. AddVersion calls
        /// it once and keeps the result in a local for the whole file loop.
        /// </summary>
        protected readonly Func<string, ILogProvider, IHyperVSharedRestoreOperations> hyperVRestoreOperationsBuilder;
        #endregion

        #region Fixed data
        /// <summary>
        /// Id of the VM whose repository is being accessed
        /// </summary>
        public readonly VmIdentifier Vm;

        /// <summary>
        /// Location of this repository on disk
        /// </summary>
        public readonly BackupLocation location;

        /// <summary>
        /// Provides the paths of all important files in our repo
        /// </summary>
        public readonly ReplicationRepositoryPathProvider Paths;
        #endregion

        #region Private data
        #region Fixed data
        /// <summary>
        /// Never null after construction, because a blank provider replaces a null argument.
        /// </summary>
        protected readonly ILogProvider logger;

        /// <summary>
        /// Whether this repo is opened in delta mode (if this is false, then it is opened in file mode)
        /// </summary>
        protected readonly bool deltaMode;

        /// <summary>
        /// Passed to every ReplicationDatabase this class opens, together with deltaMode.
        /// </summary>
        protected readonly bool vmwareMode;

        /// <summary>
        /// Id of this server.
        /// Do not use without holding a lock on dbPath
        /// </summary>
        protected Guid ServerId;

        /// <summary>
        /// Instance id of this server instance
        /// Do not use without holding a lock on dbPath
        /// </summary>
        protected Guid ServerInstance;

        /// <summary>
        /// Builds the attachment provider for a host.
        /// Parameter is id of the vm being attached.
        /// </summary>
        protected readonly Func<string, IReplicationHostAttachProvider> attachProviderBuilder;
        #endregion

        #region Fixed volatile data
        /// <summary>
        /// Used to clean up deleted files
        /// </summary>
        private readonly IDisposableTemporaryFolderProvider tempFolder;

        /// <summary>
        /// Built in the constructor and disposed in Dispose. The two option properties fetch from
        /// it on every read rather than caching.
        /// </summary>
        private readonly OptionsManager optionsManager;
        #endregion

        /// <summary>
        /// Whether this instance has the replication lock
        /// </summary>
        private bool lockHeld;

        /// <summary>
        /// Name of the file representing our lock
        /// </summary>
        protected const string replicationLockName = "replicationlock.dat";
        #endregion

        protected abstract void DeleteVersion(DateTime version, CancellationToken token);

        public abstract void Rollback(CancellationToken token);

        public abstract string FilePathForUpdate(ulong fileId, DateTime version, out bool isVirtual, out bool isVhdx);

        /// <summary>
        /// AddVersion calls this for a chain file that continues an existing chain, with the same
        /// file's path at the previous committed version as the parent.
        /// </summary>
        protected abstract void CreateDifferencingDisk(bool vhdx, string newFilePath, string previousVersionFilePath, long size);

        /// <summary>
        /// AddVersion calls this for the first file of a new chain, passing size, block size and
        /// sector size from the matching descriptor plus a freshly generated GUID.
        /// </summary>
        protected abstract void CreateFullDisk(bool vhdx, string newFilePath, long size, int blockSize, Guid newGuid, int sectorSize);

        public abstract void DetachVersion(bool delete, bool makeLive, bool force, CancellationToken token);

        public abstract Guid AttachVersion(DateTime version, string attachVmName, CancellationToken token);

        /// <summary>
        /// CommitVersion calls this to rebuild the live folder from the newly committed version,
        /// with an empty default GUID; it ignores both out values.
        /// </summary>
        protected abstract Guid PrepareVmForAttach(
            DateTime version,
            string vmFolder,
            string defaultGuid,
            out Tuple<string, string, string>[] configPaths,
            out SortedList<string, string> substitutions);

        /// <summary>
        /// CommitVersion calls this when a failure happens before the version is fully committed.
        /// Exceptions from it are logged and swallowed there.
        /// </summary>
        protected abstract void PerformAbort(CancellationToken token);

        /// <summary>
        /// Runs after State has moved to a partially committed value and before FullyCommit, so a
        /// subclass can complete the version's files while the database still marks it as not fully
        /// committed.
        /// </summary>
        protected abstract void FinalizeFiles(DateTime version, CancellationToken token);

        internal abstract void AbortVersion(Action<ReplicationSessionStatus> stateChange, CancellationToken token, Action flushQueue);

        protected abstract void DetachIfAttached(bool forceRelease, bool forceShutdown, Guid attachGuid);

        /// <summary>
        /// Resolves to the calling thread's own connection, which the factory in OpenDatabase
        /// creates on first use. Every caller is expected to hold `lock (dbPath)`, since the
        /// connections share one database file.
        /// </summary>
        protected ReplicationDatabase db
        {
            get
            {
                return dbConnections.Value;
            }
        }

        /// <summary>
        /// Builds a new object through the factory on each read, keyed by the VM id and logger.
        /// </summary>
        protected IHyperVSharedRestoreOperations hyperVRestoreOperations
        {
            get
            {
                return hyperVRestoreOperationsBuilder.Invoke(Vm.VmId, logger);
            }
        }

        /// <summary>
        /// Resolves through the builder on each read, passing the VM id.
        /// </summary>
        protected IReplicationHostAttachProvider attachProvider
        {
            get
            {
                return attachProviderBuilder(Vm.VmId);
            }
        }

        /// <summary>
        /// Re-read from the options manager on each access, so option changes take effect without
        /// reopening the provider.
        /// </summary>
        protected IBackupControllerOptions BackupControllerOptions
        {
            get
            {
                return optionsManager.GetOption<IBackupControllerOptions>();
            }
        }

        protected IReplicationControllerOptions ReplicationControllerOptions
        {
            get
            {
                return optionsManager.GetOption<IReplicationControllerOptions>();
            }
        }

        /// <summary>
        /// Assigned once in the constructor and guaranteed non-null there.
        /// </summary>
        protected IReplicationAllowedOperationsProvider AllowedOperationsProvider { get; }

        /// <summary>
        /// Opens a replication repository provider
        /// </summary>
        /// <param name="serverId">Current server's id</param>
        /// <param name="instanceId">Current instance's id</param>
        /// <param name="vm">Id of the vm to access</param>
        /// <param name="location">The repository location on disk</param>
        /// <param name="mode">The mode of the repository (must be UPDATE or its dependencies to access update methods)</param>
        /// <param name="vmwareMode">Whether to open this repo in VMware mode</param>
        /// <param name="tempFolder">Provider for temporary files</param>
        /// <param name="logger">The logger</param>
        public ReplicationRepositoryProvider(
            Guid serverId,
            Guid instanceId,
            VmIdentifier vm,
            BackupLocation location,
            ReplicationOpenMode mode,
            bool vmwareMode,
            bool deltaMode,
            Func<string, ILogProvider, IHyperVSharedRestoreOperations> hyperVRestoreOperations,
            Func<string, IReplicationHostAttachProvider> attachProvider,
            IReplicationAllowedOperationsProvider allowedOperationsProvider,
            IDisposableTemporaryFolderProvider tempFolder,
            ILogProvider logger
            )
        {
            // The order matters: arguments are validated, folders and the database file are
            // created, the connection opens and takes the mode lock, and only then is a pending
            // reset completed. If any step throws, the catch releases whatever was acquired and
            // disposes the temp folder before rethrowing.
            var currentMethod = System.Reflection.MethodInfo.GetCurrentMethod();

            try
            {
                this.mode = mode;
                this.vmwareMode = vmwareMode;

                // Checked first, so the catch block can rely on tempFolder being set whenever it
                // disposes it.
                if (tempFolder == null)
                {
                    throw new ArgumentNullException("tempFolder");
                }
                this.tempFolder = tempFolder;

                // The parameter itself is replaced, so every later use in this constructor,
                // including the catch block, sees a non-null logger.
                logger = logger ?? BlankLogProvider.Instance;
                this.logger = logger;

                logger.Trace(this, currentMethod, string.Format("Creating replication repository provider for vm: {0}\nBackupLocation: {1}", vm, location));
                this.deltaMode = deltaMode;
                logger.Trace(this, currentMethod, string.Format("DeltaMode: {0}", deltaMode));

                // A default (null) VM identifier is rejected because every path below is derived
                // from it.
                if (vm == default(VmIdentifier))
                {
                    throw new ArgumentNullException("vm");
                }

                // Rejects undefined numeric values, for example a cast of 99, as well as the
                // explicit Unknown member.
                if (!Enum.IsDefined(typeof(ReplicationOpenMode), mode) || mode == ReplicationOpenMode.Unknown)
                {
                    throw new ArgumentException("mode");
                }

                if(attachProvider == null)
                {
                    throw new ArgumentNullException("attachProvider");
                }
                attachProviderBuilder = attachProvider;

                if (hyperVRestoreOperations == null)
                {
                    throw new ArgumentNullException("hyperVRestoreOperations");
                }
                this.hyperVRestoreOperationsBuilder = hyperVRestoreOperations;

                AllowedOperationsProvider = allowedOperationsProvider ?? throw new ArgumentNullException(nameof(allowedOperationsProvider));

                optionsManager = new OptionsManager(SblStoreHelper.GetInception());

                Vm = vm;

                this.location = location ?? throw new ArgumentNullException("location");

                logger.Trace(this, currentMethod, "Creating replication repository path provider");
                // Built from location.ToString(), the same way the static helpers build their path
                // providers, so instance and static code resolve identical folders.
                Paths = new ReplicationRepositoryPathProvider(location.ToString());

                /*
                 * Make sure everything is set
                 */
                CreateIfNotExists(vmwareMode, logger);

                logger.Trace(this, currentMethod, "Opening replication database");
                // dbPath is assigned only after CreateIfNotExists has run, so anything reached
                // from there must not use the field; a `lock (dbPath)` on it would still see null.
                // CreateIfNotExists uses its own local path instead.
                dbPath = Paths.VmDbPath(vm);
                logger.Trace(this, currentMethod, "Replication db path: " + dbPath);

                ServerId = serverId;
                ServerInstance = instanceId;
                // ServerId and ServerInstance must be set before this call because OpenDatabase
                // passes them to AcquireLock.
                OpenDatabase();

                // ResetRepository marks the database Destroyed before it deletes anything. Finding
                // the flag set here means an earlier reset stopped part way, so it is run again
                // before the provider is used.
                if (db.Destroyed)
                {
                    ResetRepository(CancellationToken.None);
                }
            }
            catch
            {
                // lockHeld is true only when AcquireLock succeeded. If OpenDatabase itself failed,
                // it has already disposed the connections and nothing more is released here.
                if (lockHeld)
                {
                    try
                    {
                        db.ReleaseLock(mode);
                    }
                    catch (Exception e)
                    {
                        logger.Trace(this, currentMethod, "An error occurred while releasing db lock", e);
                    }

                    lockHeld = false;
                    dbConnections.Dispose();
                }

                // This tests the parameter: when it was null, the exception at the top is what
                // brought control here and there is nothing to dispose.
                if (tempFolder != null)
                {
                    this.tempFolder.Dispose();
                }

                throw;
            }

            logger.Trace(this, currentMethod, "Repo opened");
        }

        /// <summary>
        /// Removes everything under path depth-first, except entries whose full path appears in
        /// exceptions. It recurses into every subfolder, excepted ones included, so an excepted
        /// folder is kept but emptied.
        /// </summary>
        private void ClearDirectory(string path, HashSet<string> exceptions, CancellationToken token)
        {
            // Deleting folders to appropriately dispose of locks held on files by other resources

            foreach (string folder in FolderSearch.GetDirectories(path))
            {
                token.ThrowIfCancellationRequested();
                ClearDirectory(folder, exceptions, token);

                // Matching uses whatever comparer the caller gave the set; ResetRepository uses
                // OrdinalIgnoreCase, so differently cased paths still match.
                if (!exceptions.Contains(folder))
                {
                    FolderOp.Delete(folder, null);

                    // Wait till folder deletion is complete
                    while (FolderOp.Exists(folder))
                    {
                        token.ThrowIfCancellationRequested();
                        // Polls every 100 ms with no upper time limit. Only cancellation through
                        // the token ends a wait for a folder that never disappears.
                        Thread.Sleep(100);
                    }
                }
            }

            foreach (string file in FolderSearch.GetFilePattern(path, "*"))
            {
                if (!exceptions.Contains(file))
                {
                    // Each file not excepted goes through SafeDeleteEx with a wait argument of
                    // 60000. Cancellation is checked after each file, so the current file is
                    // finished first.
                    FileOp.SafeDeleteEx(file, 60000);
                }
                token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Hook run after ResetRepository has reopened the database, so subclasses can reload state
        /// they derived from the old connection.
        /// </summary>
        protected virtual void Reopen()
        {
        }

        /// <summary>
        /// Hook run during a reset after the VM folder has been cleared and before the database is
        /// reset, so subclasses can remove their own artifacts.
        /// </summary>
        protected virtual void Reset(CancellationToken cancelToken)
        {
        }

        /// <summary>
        /// Creates a fresh thread-local connection set whose factory opens the existing database
        /// file (FileMode.Open) for each thread on first use. It then takes the mode lock through
        /// the current thread's connection. lockHeld turns true only after AcquireLock returns.
        /// </summary>
        private void OpenDatabase()
        {
            try
            {
                dbConnections = new ThreadLocalDisposables<ReplicationDatabase>(() =>
                {
                    var database = new ReplicationDatabase(dbPath, deltaMode, vmwareMode, logger);
                    database.Open(FileMode.Open);
                    return database;
                });

                db.AcquireLock(ServerId, ServerInstance, mode);
                lockHeld = true;
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "An error occurred while opening database", e);

                // On failure the new connection set is disposed, but the field still refers to it.
                // Callers must not use db after this method throws.
                if (dbConnections != null)
                {
                    dbConnections.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Wipes the VM's replication data while keeping the database file and the chain, mapping
        /// and config root folders, resets the database, and reopens it. The whole sequence runs
        /// under `lock (dbPath)`.
        /// </summary>
        private void ResetRepository(CancellationToken token)
        {
            lock (dbPath)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Resetting repository");

                // The Destroyed mark is committed in its own transaction before any deletion. A
                // crash later in this method therefore leaves the flag set, and the next
                // construction repeats the reset. An attached VM aborts the reset before anything
                // changes.
                PerformTransaction(() =>
                {
                    if (IsVmAttached)
                    {
                        throw new Exception("A vm is currently attached");
                    }

                    db.Destroyed = true;
                });

                // The volatile live folder is stored relative to UserDataPath and is empty when
                // none has been prepared.
                var f = VolatileLiveFolder;

                if (!string.IsNullOrEmpty(f))
                {
                    var volatileLiveFolder = Path.Combine(Paths.UserDataPath, f);

                    if (FolderOp.Exists(volatileLiveFolder))
                    {
                        // CleanupFolder empties the folder and returns its path, which is then
                        // deleted.
                        FolderOp.Delete(CleanupFolder(volatileLiveFolder), null);
                    }
                }

                // The excepted paths must be the same full paths that FolderSearch returns for
                // them, compared case-insensitively.
                ClearDirectory(Paths.VmPath(Vm), new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    Paths.VmDbPath(Vm),
                    Paths.ChainRootFolder(Vm),
                    Paths.MappingRootFolder(Vm),
                    Paths.ConfigRootFolder(Vm)
                }, token);

                Reset(token);

                // After the database reset, the connections are dropped and OpenDatabase builds a
                // new set and acquires the mode lock again with the same server ids. lockHeld is
                // cleared in between and set again only when that succeeds.
                db.Reset();
                lockHeld = false;
                dbConnections.Dispose();
                dbConnections = null;
                OpenDatabase();
                // Runs after OpenDatabase, so subclasses see the fresh connection.
                Reopen();
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Repository reset");
            }
        }

        /// <summary>
        /// Removes the VM's repository folder completely: it resets, releases the provider, then
        /// deletes every remaining file and the folder itself. The provider is disposed by this
        /// call and cannot be used afterwards.
        /// </summary>
        public void Destroy(CancellationToken cancelToken)
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Destroying");

            // Only Add mode may destroy, which matches the other mutating members.
            if (mode != ReplicationOpenMode.Add)
            {
                throw new Exception("Repository must be opened in Add mode");
            }

            ResetRepository(cancelToken);

            // Captured before Dispose. Paths itself stays usable after disposal because it is a
            // readonly field that Dispose does not touch.
            var path = Paths.VmPath(Vm);

            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Disposing");
            // Dispose runs first so the database lock is released and the thread-local connections
            // are disposed before the database file itself is deleted below.
            Dispose();

            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Clearing directory");
            // An empty exception set means nothing survives, not even the database file or the
            // root folders that the reset kept.
            ClearDirectory(path, new HashSet<string>(), cancelToken);

            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Deleting directory " + path);
            FolderOp.Delete(path, null);

            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Destroyed");
        }

        /// <summary>
        /// Creates a new, uniquely named "&lt;vm&gt;_live" folder under the customer's user-data
        /// folder, records it in AttachFolder relative to UserDataPath, and returns its absolute
        /// path. Both empty arguments are rejected.
        /// </summary>
        protected string CreateAttachFolder(
            string customerDisplayName,
            string newVmName)
        {
            if (string.IsNullOrEmpty(customerDisplayName))
            {
                throw new ArgumentNullException("customerDisplayName");
            }

            if (string.IsNullOrEmpty(newVmName))
            {
                throw new ArgumentNullException("newVmName");
            }

            lock (dbPath)
            {
                // The lock file in UserDataPath serializes creation of customer folders. The
                // second lock file, inside the customer folder, serializes creation of VM folders
                // there. Each is held with FileShare.None only while its folder is checked and
                // created.
                string deleteLockPath = Path.Combine(Paths.UserDataPath, replicationLockName);

                // A directory with the lock file's name would make every open attempt below fail
                // until the five-minute timeout, so it is rejected at once.
                if (FolderOp.Exists(deleteLockPath))
                {
                    throw new Exception(@"""" + deleteLockPath + @""" is a directory");
                }

                DateTime t = DateTime.UtcNow;
                CompatibleFileStream deleteLock = null;

                // Any open failure is treated as the lock being held elsewhere. The loop retries
                // every 100 ms for up to five minutes and leaves deleteLock null on timeout.
                while (DateTime.UtcNow - t < TimeSpan.FromMinutes(5))
                {
                    try
                    {
                        deleteLock = new CompatibleFileStream(
                            deleteLockPath,
                            FileMode.OpenOrCreate,
                            FileAccess.ReadWrite,
                            FileShare.None,
                            logger
                            );
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(100);
                    }
                }

                if (deleteLock == null)
                {
                    throw new Exception("Failed to acquire lock to create new customer data folder");
                }

                try
                {
                    string customerDataFolder = Paths.CustomerUserDataPath(customerDisplayName);

                    if (!FolderOp.Exists(customerDataFolder))
                    {
                        FolderOp.Create(customerDataFolder);
                    }

                    // AttachFolder is cleared here and set again only after the new VM folder
                    // exists, so a failure in between leaves it empty rather than pointing at a
                    // folder that was never created.
                    AttachFolder = "";
                }
                finally
                {
                    deleteLock.Dispose();
                }

                deleteLockPath = Path.Combine(Paths.CustomerUserDataPath(customerDisplayName), replicationLockName);

                if (FolderOp.Exists(deleteLockPath))
                {
                    throw new Exception(@"""" + deleteLockPath + @""" is a directory");
                }

                t = DateTime.UtcNow;
                deleteLock = null;

                while (DateTime.UtcNow - t < TimeSpan.FromMinutes(5))
                {
                    try
                    {
                        deleteLock = new CompatibleFileStream(
                            deleteLockPath,
                            FileMode.OpenOrCreate,
                            FileAccess.ReadWrite,
                            FileShare.None
                            );
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(100);
                    }
                }

                if (deleteLock == null)
                {
                    throw new Exception("Failed to acquire lock to create new vm name data folder");
                }

                try
                {
                    // The requested name gets a "_live" suffix. For a VM named "web" the first
                    // candidate is "<customer>\web_live".
                    string newVmFolder = Path.Combine(Paths.CustomerUserDataPath(customerDisplayName), newVmName) + "_live";

                    if (FolderOp.Exists(newVmFolder))
                    {
                        // If the candidate exists, numbered names are tried: "web_live" is taken,
                        // then "web_live_1_live", then "web_live_2_live", until one is free.
                        int i = 0;
                        string oldName = newVmFolder;

                        do
                        {
                            newVmFolder = oldName + "_" + (++i).ToString(CultureInfo.InvariantCulture) + "_live";
                        } while (FolderOp.Exists(newVmFolder));
                    }

                    FolderOp.Create(newVmFolder);

                    // The Substring drops the UserDataPath prefix and its separator, which assumes
                    // the customer folder lies under UserDataPath. For example
                    // "<UserDataPath>\CustomerA\web_live" is stored as "CustomerA\web_live".
                    AttachFolder = newVmFolder.Substring(Paths.UserDataPath.Length + 1);
                }
                finally
                {
                    deleteLock.Dispose();
                }

                return Path.Combine(Paths.UserDataPath, AttachFolder);
            }
        }

        /// <summary>
        /// Returns the absolute path of the persistent live folder for the given customer and VM
        /// name, recreating it only when the recorded names differ. When both names match what the
        /// database holds, no file-system work is done and the recorded folder is returned. Its
        /// location and the names are stored in the database through the VolatileLiveFolder
        /// properties.
        /// </summary>
        protected string PrepareVolatileLiveFolder(
            string customerDisplayName,
            string newVmName
            )
        {
            if (string.IsNullOrEmpty(customerDisplayName))
            {
                throw new ArgumentNullException("customerDisplayName");
            }

            if (string.IsNullOrEmpty(newVmName))
            {
                throw new ArgumentNullException("newVmName");
            }

            // Everything runs under `lock (dbPath)`, and the database fields are updated through
            // PerformTransaction, which re-enters the same monitor.
            lock (dbPath)
            {
                // Step 1. Cleanup wrong customer folder
                string cName = VolatileLiveFolderCustomerName;
                CompatibleFileStream deleteLock;
                DateTime t;

                // A customer change invalidates the whole recorded folder. The recorded VM name is
                // cleared too, so step 2 then creates a new VM folder.
                if (!string.Equals(customerDisplayName, cName))
                {
                    if (!string.IsNullOrEmpty(cName))
                    {
                        string volatileDataFolder = Path.Combine(Paths.UserDataPath, VolatileLiveFolder);

                        if (FolderOp.Exists(volatileDataFolder))
                        {
                            // Deletion is polled for up to deleteWait (10 seconds) in 100 ms
                            // steps. The method throws if the folder is still there, and the
                            // database record is left unchanged in that case.
                            FolderOp.Delete(volatileDataFolder, null);
                            t = DateTime.UtcNow;

                            while (DateTime.UtcNow - t < deleteWait && FolderOp.Exists(volatileDataFolder))
                            {
                                Thread.Sleep(100);
                            }

                            if (FolderOp.Exists(volatileDataFolder))
                            {
                                throw new Exception("could not delete folder: ");
                            }
                        }

                        // The record is cleared only after the old folder is confirmed gone, in
                        // one transaction for all three fields.
                        PerformTransaction(() =>
                        {
                            VolatileLiveFolder = "";
                            VolatileLiveFolderCustomerName = "";
                            VolatileLiveFolderVmName = "";
                        });
                    }

                    // The same exclusive lock file in UserDataPath that CreateAttachFolder uses
                    // guards customer-folder creation here, with the same five-minute retry.
                    string deleteLockPath = Path.Combine(Paths.UserDataPath, replicationLockName);

                    if (FolderOp.Exists(deleteLockPath))
                    {
                        throw new Exception(@"""" + deleteLockPath + @""" is a directory");
                    }

                    t = DateTime.UtcNow;
                    deleteLock = null;

                    while (DateTime.UtcNow - t < TimeSpan.FromMinutes(5))
                    {
                        try
                        {
                            deleteLock = new CompatibleFileStream(
                                deleteLockPath,
                                FileMode.OpenOrCreate,
                                FileAccess.ReadWrite,
                                FileShare.None
                                );
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(100);
                        }
                    }

                    if (deleteLock == null)
                    {
                        throw new Exception("Failed to acquire lock to create new customer data folder");
                    }

                    try
                    {
                        string customerDataFolder = Paths.CustomerUserDataPath(customerDisplayName);

                        if (!FolderOp.Exists(customerDataFolder))
                        {
                            FolderOp.Create(customerDataFolder);
                        }
                        // Only the customer name is recorded here; the folder path itself is
                        // recorded in step 2, once the VM folder exists.
                        VolatileLiveFolderCustomerName = customerDisplayName;
                    }
                    finally
                    {
                        deleteLock.Dispose();
                    }
                }

                // Step 2: Cleanup wrong vmname folder
                cName = VolatileLiveFolderVmName;

                if (!string.Equals(newVmName, cName))
                {
                    // A previous VM name means a previous folder, which is removed and unrecorded
                    // the same way as in step 1, keeping the customer name.
                    if (!string.IsNullOrEmpty(cName))
                    {
                        string volatileDataFolder = Path.Combine(Paths.UserDataPath, VolatileLiveFolder);

                        if (FolderOp.Exists(volatileDataFolder))
                        {
                            FolderOp.Delete(volatileDataFolder, null);
                            t = DateTime.UtcNow;

                            while (DateTime.UtcNow - t < deleteWait && FolderOp.Exists(volatileDataFolder))
                            {
                                Thread.Sleep(100);
                            }

                            if (FolderOp.Exists(volatileDataFolder))
                            {
                                throw new Exception("Could not delete folder: ");
                            }
                        }

                        PerformTransaction(() =>
                        {
                            VolatileLiveFolder = "";
                            VolatileLiveFolderVmName = "";
                        });
                    }

                    // VM folders are created under the customer folder's own lock file, matching
                    // CreateAttachFolder.
                    string deleteLockPath = Path.Combine(Paths.CustomerUserDataPath(customerDisplayName), replicationLockName);

                    if (FolderOp.Exists(deleteLockPath))
                    {
                        throw new Exception(@"""" + deleteLockPath + @""" is a directory");
                    }

                    t = DateTime.UtcNow;
                    deleteLock = null;

                    while (DateTime.UtcNow - t < TimeSpan.FromMinutes(5))
                    {
                        try
                        {
                            deleteLock = new CompatibleFileStream(
                                deleteLockPath,
                                FileMode.OpenOrCreate,
                                FileAccess.ReadWrite,
                                FileShare.None
                                );
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(100);
                        }
                    }

                    if (deleteLock == null)
                    {
                        throw new Exception("Failed to acquire lock to create new vm name data folder");
                    }

                    try
                    {
                        // The folder is named with the encoded VM name, and that encoded form is
                        // what gets stored as the recorded VM name.
                        string encodedVmName = FilenameHelper.EncodeStringIfSpecialCharExists(newVmName);
                        string newVmFolder = Path.Combine(Paths.CustomerUserDataPath(customerDisplayName), encodedVmName);

                        // On a clash, numbered names are tried: "web" is taken, then "web_1", then
                        // "web_2", until a free one is found.
                        if (FolderOp.Exists(newVmFolder))
                        {
                            int i = 0;
                            string oldName = newVmFolder;

                            do
                            {
                                newVmFolder = oldName + "_" + (++i).ToString(CultureInfo.InvariantCulture);
                            } while (FolderOp.Exists(newVmFolder));
                        }

                        FolderOp.Create(newVmFolder);

                        // Folder path and name are recorded together in one transaction after the
                        // folder exists. The path is stored relative to UserDataPath, for example
                        // "CustomerA\web_1".
                        PerformTransaction(() =>
                        {
                            VolatileLiveFolder = newVmFolder.Substring(Paths.UserDataPath.Length + 1);
                            VolatileLiveFolderVmName = encodedVmName;
                        });
                    }
                    finally
                    {
                        deleteLock.Dispose();
                    }
                }

                return Path.Combine(Paths.UserDataPath, VolatileLiveFolder);
            }
        }

        /// <summary>
        /// True when the repository root folder for the location exists; it checks nothing inside
        /// it.
        /// </summary>
        public static bool IsRepositoryCreated(BackupLocation location)
        {
            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            var paths = new ReplicationRepositoryPathProvider(location.ToString());
            var repoPath = paths.RepositoryPath;

            return FolderOp.Exists(repoPath);
        }

        /// <summary>
        /// Creates the repository root plus its user-data and replication-data folders. It throws
        /// if the root already exists, so callers that tolerate an existing repository use
        /// CheckOrCreateRepository.
        /// </summary>
        public static void CreateRepository(BackupLocation location, ILogProvider logger)
        {
            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            var currentMethod = System.Reflection.MethodInfo.GetCurrentMethod();

            // The check and the creation happen under the process-wide static lock, so two
            // providers in one process cannot both pass the existence check.
            lock (repositoryCreateLockObject)
            {
                logger.Trace(null, currentMethod, "Creating repository");
                var paths = new ReplicationRepositoryPathProvider(location.ToString());

                var repoPath = paths.RepositoryPath;
                logger.Trace(null, currentMethod, "Repo path: " + repoPath);

                if (IsRepositoryCreated(location))
                {
                    throw new Exception(string.Format("Repository folder already exists in {0}", location));
                }

                FolderOp.Create(repoPath);
                FolderOp.Create(paths.UserDataPath);
                FolderOp.Create(paths.ReplicationDataPath);

                logger.Trace(null, currentMethod, "Repository created");
            }
        }

        /// <summary>
        /// Idempotent form of CreateRepository: it creates the repository when the root is missing
        /// and otherwise only logs. A null logger is replaced with the blank provider before use.
        /// </summary>
        public static void CheckOrCreateRepository(BackupLocation location, ILogProvider logger = null)
        {
            var currentMethod = System.Reflection.MethodInfo.GetCurrentMethod();

            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            logger = logger ?? BlankLogProvider.Instance;

            logger.Trace(null, currentMethod, "Checking for existence of repository");
            var paths = new ReplicationRepositoryPathProvider(location.ToString());
            var repoPath = paths.RepositoryPath;

            logger.Trace(null, currentMethod, "Repo path: " + repoPath);

            // C# monitors are reentrant, so CreateRepository can take this same lock again while
            // it is held here without deadlocking.
            lock (repositoryCreateLockObject)
            {
                if (!IsRepositoryCreated(location))
                {
                    CreateRepository(location, logger);
                }
                else
                {
                    logger.Trace(null, currentMethod, "Repository found");
                }
            }
        }

        /// <summary>
        /// Returns the paths of the immediate subfolders of the repository root. It throws if the
        /// root does not exist rather than returning an empty array.
        /// </summary>
        public static string[] ListCustomerFolders(
            BackupLocation location
            )
        {
            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            var folders = new ReplicationRepositoryPathProvider(location.ToString());
            var repoFolders = folders.RepositoryPath;
            if (FolderOp.Exists(repoFolders))
            {
                return FolderSearch.GetDirectories(repoFolders).ToArray();
            }
            else
            {
                throw new Exception("Repository folder not found at " + repoFolders);
            }
        }

        /// <summary>
        /// Returns the paths of the cluster subfolders of one customer folder, and throws if that
        /// folder is missing.
        /// </summary>
        public static string[] ListClusterFolders(
            BackupLocation location,
            string customerId
            )
        {
            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            var paths = new ReplicationRepositoryPathProvider(location.ToString());
            var customerPath = paths.CustomerPath(customerId);
            if (FolderOp.Exists(customerPath))
            {
                return FolderSearch.GetDirectories(customerPath).ToArray();
            }
            else
            {
                throw new Exception("Customer folder not found at " + customerPath);
            }
        }

        /// <summary>
        /// Returns the paths of the VM subfolders of one cluster folder, and throws if that folder
        /// is missing.
        /// </summary>
        public static string[] ListVmFolders(
            BackupLocation location,
            string customerId,
            string clusterId
            )
        {
            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            var paths = new ReplicationRepositoryPathProvider(location.ToString());
            var clusterPath = paths.ClusterPath(customerId, clusterId);
            if (FolderOp.Exists(clusterPath))
            {
                return FolderSearch.GetDirectories(clusterPath).ToArray();
            }
            else
            {
                throw new Exception("Customer folder not found at " + clusterPath);
            }
        }

        /// <summary>
        /// FileMode.Create truncates any earlier content. The text is written as UTF-16
        /// (Encoding.Unicode), which ReadExtraDetails expects, so the two encodings must change
        /// together.
        /// </summary>
        protected void WriteExtraDetails(string extraDetailsJson)
        {
            using (var writer = new StreamWriter(new CompatibleFileStream(Paths.ExtraDetailsPath(Vm), FileMode.Create, FileAccess.ReadWrite, FileShare.Read), Encoding.Unicode))
            {
                writer.Write(extraDetailsJson);
            }
        }

        /// <summary>
        /// Tries three sources in turn: the extra-details file, then the database opened in
        /// non-delta mode, then in delta mode. It returns null if all three fail or the details
        /// found are not valid, and never throws for a missing or unreadable VM.
        /// </summary>
        protected static ReplicationExtraDetails ReadExtraDetails(ReplicationRepositoryPathProvider paths, VmIdentifier vm, bool vmware, ILogProvider logger)
        {
            ReplicationExtraDetails details;

            try
            {
                // The share flags let this read succeed while another handle has the file open for
                // writing or deletion.
                using (var reader = new StreamReader(new CompatibleFileStream(paths.ExtraDetailsPath(vm), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete), Encoding.Unicode))
                {
                    // Only the first line is parsed, so the JSON must be on one line, as
                    // JsonConvert's default unindented output is.
                    details = JsonConvert.DeserializeObject<ReplicationExtraDetails>(reader.ReadLine());
                }
            }
            catch
            {
                try
                {
                    using (var database = new ReplicationDatabase(paths.VmDbPath(vm), false, vmware, BlankLogProvider.Instance))
                    {
                        database.Open(FileMode.Open);
                        details = database.ExtraDetails;
                    }
                }
                catch
                {
                    try
                    {
                        using (var database = new ReplicationDatabase(paths.VmDbPath(vm), true, vmware, BlankLogProvider.Instance))
                        {
                            database.Open(FileMode.Open);
                            details = database.ExtraDetails;
                        }
                    }
                    catch(Exception e)
                    {
                        logger.TraceWarning(logger, MethodInfo.GetCurrentMethod(), "Failed to open replication database on retry", e);
                        return null;
                    }
                }
            }

            return (details?.IsValid == true) ? details : null;
        }

        /// <summary>
        /// Walks the customer, cluster and VM folder levels and returns the valid extra details of
        /// every VM whose folder names all match GuidFormatRegex. Failures at each level are logged
        /// and skip only that subtree. A null location fails before the try block, on
        /// location.ToString().
        /// </summary>
        public static IEnumerable<ReplicationExtraDetails> GetVmsToRestore(BackupLocation location, bool vmware, ILogProvider logger)
        {
            var list = new List<ReplicationExtraDetails>();
            var folders = new ReplicationRepositoryPathProvider(location.ToString());

            try
            {
                foreach (var customerFolder in ListCustomerFolders(location))
                {
                    string customerId = Path.GetFileName(customerFolder);
                    // Folder names that do not match the uppercase GUID layout are skipped
                    // silently, including lowercase GUIDs.
                    if (GuidFormatRegex.IsMatch(customerId))
                    {
                        try
                        {
                            foreach (var clusterFolder in ListClusterFolders(location, customerId))
                            {
                                string clusterId = Path.GetFileName(clusterFolder);
                                if (GuidFormatRegex.IsMatch(clusterId))
                                {
                                    try
                                    {
                                        foreach(var vmFolder in ListVmFolders(location, customerId, clusterId))
                                        {
                                            string vmId = Path.GetFileName(vmFolder);
                                            if(GuidFormatRegex.IsMatch(vmId))
                                            {
                                                VmIdentifier vm;
                                                try
                                                {
                                                    // An identifier that the VmIdentifier constructor
                                                    // rejects skips that folder only.
                                                    vm = new VmIdentifier(customerId, clusterId, vmId);
                                                }
                                                catch
                                                {
                                                    continue;
                                                }

                                                // The details must also name the same cluster and VM
                                                // as the folders, compared case-insensitively. The
                                                // customer id is not compared.
                                                var details = ReadExtraDetails(folders, vm, vmware, logger);
                                                // More validation
                                                if (details != null &&
                                                    string.Equals(details.ClusterId, clusterId, StringComparison.OrdinalIgnoreCase) &&
                                                    string.Equals(details.VmId, vmId, StringComparison.OrdinalIgnoreCase)
                                                    )
                                                {
                                                    list.Add(details);
                                                }
                                            }
                                        }
                                    }
                                    catch(Exception e)
                                    {
                                        logger.TraceWarning(logger, MethodInfo.GetCurrentMethod(), string.Format("Failed to enumerate vms in {0}/{1}/{2}", location, customerFolder, clusterFolder), e);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            logger.TraceWarning(logger, MethodInfo.GetCurrentMethod(), string.Format("Failed to enumerate clusters in {0}/{1}", location, customerFolder), e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.TraceWarning(logger, MethodInfo.GetCurrentMethod(), string.Format("Failed to enumerate customers in {0}", location), e);
            }

            // Always an array, possibly empty.
            return list.ToArray();
        }


        /// <summary>
        /// True if the vm folder already exists, false otherwise
        /// </summary>
        public bool Exists
        {
            get
            {
                // Reflects only the presence of the VM folder, not whether the database inside it
                // is usable.
                return FolderOp.Exists(Paths.VmPath(Vm));
            }
        }

        /// <summary>
        /// Number of unused versions to keep.
        /// Value cannot be less than 1 or long.MaxValue
        /// </summary>
        public long ChainLength
        {
            // Both get and set go straight to the thread's database connection without taking
            // `lock (dbPath)`.
            get
            {
                return db.ChainLength;
            }
            set
            {
                // The range check runs before the mode check. For example 0 or long.MaxValue
                // throws ArgumentOutOfRangeException in any mode, while 5 is stored only in Add
                // mode.
                if (value < 1 || value == long.MaxValue)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                if (mode != ReplicationOpenMode.Add)
                {
                    throw new Exception("Repository must be opened in Add mode");
                }

                db.ChainLength = value;
            }
        }

        /// <summary>
        /// Creates the vm folder and initializes the replication db. Does nothing if the folder already exists
        /// </summary>
        public void CreateIfNotExists(bool vmware, ILogProvider logger)
        {
            // Ensures the repository root first, then builds the VM folder, mapping folder, new
            // database, initial extra-details file, and chain and config folders. All of this
            // happens only when the VM folder is missing.
            var currentMethod = MethodInfo.GetCurrentMethod();
            logger = logger ?? BlankLogProvider.Instance;

            CheckOrCreateRepository(location, logger);

            logger.Trace(this, currentMethod, "Checking for vm folder");
            var vmPath = Paths.VmPath(Vm);
            logger.Trace(this, currentMethod, "Vm folder path: " + vmPath);

            if (!Exists)
            {
                logger.Trace(this, currentMethod, "Vm folder not found. creating");
                FolderOp.Create(vmPath);
                logger.Trace(this, currentMethod, "Vm folder created. creating replication db");

                var replicationDataPath = Paths.MappingRootFolder(Vm);
                logger.Trace(this, currentMethod, "Creating replication data folder at " + replicationDataPath);
                FolderOp.Create(replicationDataPath);
                logger.Trace(this, currentMethod, "Replication data folder created");

                var dbPath = Paths.VmDbPath(Vm);
                logger.Trace(this, currentMethod, "Replication db path: " + dbPath);

                try
                {
                    using (var database = new ReplicationDatabase(dbPath, deltaMode, vmware, logger))
                    {
                        // CreateNew makes the database file here and closes it again; the
                        // constructor reopens it afterwards with FileMode.Open.
                        database.Open(FileMode.CreateNew);
                    }
                    logger.Trace(this, currentMethod, "Replication db created");

                    var extraDetailsPath = Paths.ExtraDetailsPath(Vm);
                    logger.Trace(this, currentMethod, @"Creating empty extra details file at """ + extraDetailsPath + "\"");
                    // The file starts with a serialized default ReplicationExtraDetails, so
                    // ReadExtraDetails always has a first line to parse.
                    WriteExtraDetails(defaultExtraDetails);

                    var mappingFolder = Paths.MappingRootFolder(Vm);
                    logger.Trace(this, currentMethod, "Creating mapping folder at " + mappingFolder);
                    FolderOp.Create(mappingFolder);
                    logger.Trace(this, currentMethod, "Mapping folder created");

                    var chainFolder = Paths.ChainRootFolder(Vm);
                    logger.Trace(this, currentMethod, "Creating chain folder at " + chainFolder);
                    FolderOp.Create(chainFolder);
                    logger.Trace(this, currentMethod, "Chain folder created");

                    var configFolder = Paths.ConfigRootFolder(Vm);
                    logger.Trace(this, currentMethod, "Creating config folder at " + configFolder);
                    FolderOp.Create(configFolder);
                    logger.Trace(this, currentMethod, "Config folder created");
                }
                catch (Exception e)
                {
                    logger.Trace(this, currentMethod, "An error occurred while creating replication db. deleting vm folder", e);
                    // The half-built VM folder is removed, so the next call sees Exists as false
                    // and starts over.
                    FolderOp.Delete(Paths.VmPath(Vm), null);
                    logger.Trace(this, currentMethod, "Vm folder deleted");
                    throw;
                }
            }
            else
            {
                logger.Trace(this, currentMethod, "Vm folder found");
            }
        }

        /// <summary>
        /// Current state of the vm folder
        /// </summary>
        public VmFolderState State
        {
            get
            {
                // AddVersion sets Updating. CommitVersion then moves through CopyingMapping and a
                // partially committed state to Clean. Reads and writes go through the database
                // under `lock (dbPath)`.
                lock (dbPath)
                {
                    return db.State;
                }
            }
            protected set
            {
                lock (dbPath)
                {
                    db.State = value;
                }
            }
        }

        /// <summary>
        /// Whether the vm's repository is currently in need of a rollback as it is probably corrupt
        /// </summary>
        public virtual bool IsRollbackNeeded
        {
            get
            {
                // Virtual, so subclasses can extend the check; AddVersion refuses to add a version
                // while it returns true.
                var currentMethod = System.Reflection.MethodInfo.GetCurrentMethod();
                logger.Trace(this, currentMethod, "Checking if rollback is needed");

                lock (dbPath)
                {
                    var rr = db.IsRollbackNeeded;
                    logger.Trace(this, currentMethod, string.Format("Rollback needed: {0}", rr));
                    return rr;
                }
            }
        }

        /// <summary>
        /// Returns the Crc32 CRC for a mapping
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        internal uint MappingCrc(
            VmIdentifier vm,
            DateTime version
            )
        {
            // Only available in Add mode. It reads the 4-byte CRC file that CommitVersion wrote
            // for the version.
            if (mode != ReplicationOpenMode.Add)
            {
                throw new Exception("Repository must be opened in Add mode");
            }

            var mappingPath = Paths.MappingCrcPath(vm, version);

            if (!File.Exists(mappingPath))
            {
                throw new Exception(@"""" + mappingPath + @""" does not exist");
            }

            using (var fs = new CompatibleFileStream(mappingPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] data = new byte[4];

                // ReadFull must return all 4 bytes; a shorter file is treated as corrupt.
                if (Lannoto.Base.Streams.StreamExtension.ReadFull(fs, data, 0, 4) != 4)
                {
                    throw new Exception("Unexpected EOF in mapping crc file at " + mappingPath);
                }

                // Little-endian, matching the write order in CommitVersion. Bytes 78 56 34 12 give
                // 0x12345678.
                return (((uint)data[3]) << 24) | (((uint)data[2]) << 16) | (((uint)data[1]) << 8) | (uint)data[0];
            }
        }

        /// <summary>
        /// Versions of data present in this repository, as an ordered array of oldest version to newest.
        /// This will be empty if there are no versions in the repository
        /// </summary>
        public ReplicationVersion[] Versions
        {
            get
            {
                lock (dbPath)
                {
                    // Returns a copy taken under the lock, so later changes to the database do not
                    // alter the returned array.
                    return db.Versions.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets the latest successfully committed version
        /// </summary>
        /// <param name="latestSuccessful">The latest successfully committed version</param>
        /// <returns>true if there is a committed successful version, false otherwise</returns>
        public bool GetLastSuccessful(out DateTime latestSuccessful)
        {
            // Scans from newest to oldest and returns the first fully committed version, skipping
            // deleted ones unless State is Clean. A found version equal to default(DateTime) would
            // still be reported as not found.
            var currentMethod = System.Reflection.MethodInfo.GetCurrentMethod();
            logger.Trace(this, currentMethod, "Getting latest successful version");

            latestSuccessful = default(DateTime);
            var versions = Versions;

            for (int i = versions.Length - 1; i >= 0; i--)
            {
                if (versions[i].FullyCommitted)
                {
                    // Example with versions T1 committed, T2 committed but deleted, T3
                    // uncommitted: if State is Clean the result is T2, otherwise it is T1.
                    if (!versions[i].Deleted || State == VmFolderState.Clean)
                    {
                        latestSuccessful = versions[i].Version;
                        break;
                    }
                }
            }

            if (latestSuccessful == default(DateTime))
            {
                logger.Trace(this, currentMethod, "Latest successful version not found");
                return false;
            }
            else
            {
                logger.Trace(this, currentMethod, "Latest successful version: " + ReplicationRepositoryPathProvider.FormatDateTime(latestSuccessful));
                return true;
            }
        }

        /// <summary>
        /// All the files in the version specified by version before asking for the files or versions.
        /// Would be empty if no versions are present
        /// </summary>
        public ReplicationFile[] Files(DateTime version)
        {
            // The version must be a real UTC timestamp. default(DateTime) throws
            // ArgumentNullException, and a Local or Unspecified kind, such as DateTime.Now, throws
            // ArgumentException.
            if (version == default(DateTime))
            {
                throw new ArgumentNullException("version");
            }

            if (version.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("version");
            }

            lock (dbPath)
            {
                return db.Files(version).ToArray();
            }
        }

        /// <summary>
        /// All the files in the version specified by version before asking for the files or versions.
        /// Would be empty if no versions are present
        /// </summary>
        public ReplicationFile[] Files(ReplicationVersion version)
        {
            // Delegates to the timestamp overload, so the same UTC and non-default rules apply to
            // version.Version.
            return Files(version.Version);
        }

        /// <summary>
        /// Adds a version with the given fileDescriptors and version timestamp
        /// </summary>
        /// <param name="fileDescriptors">File descriptors to be included in this version</param>
        /// <param name="versionTimestamp">The timestamp of this version.
        /// Must be larger than all previous version timestamps</param>
        /// <param name="isAppConsistent">Whether backup image is application consistent</param>
        /// <param name="extraDetails">Extra details that should be saved with this version</param>
        /// <returns>File ids for version successfully created</returns>
        internal virtual Dictionary<string, ulong> AddVersion(
            ReplicationFileDescriptor[] fileDescriptors,
            DateTime versionTimestamp,
            bool isMilestone,
            bool isAppConsistent,
            ReplicationExtraDetails extraDetails,
            string OSExtraDetails,
            string configurationVersion,
            string vmConfiguration
            )
        {
            // Stages a new version: records it in the database, stores the temporary extra details
            // and OS info, and creates one empty or disk file per returned file id. All of this
            // runs in a single transaction whose pre-rollback action deletes the files and folders
            // created so far. CommitVersion later completes the version.
            MethodBase currentMethod = MethodInfo.GetCurrentMethod();

            // The Add-mode and extraDetails checks run before any database or file work. An
            // invalid extraDetails is reported as ArgumentNullException.
            if (mode != ReplicationOpenMode.Add)
            {
                throw new Exception("Repository must be opened in Add mode");
            }

            logger.Trace(this, currentMethod, string.Format("Adding new version {0}\nmilestone: {1}\nappConsistent: {2}", ReplicationRepositoryPathProvider.FormatDateTime(versionTimestamp), isMilestone, isAppConsistent
                ));

            if (extraDetails == null || !extraDetails.IsValid)
            {
                throw new ArgumentNullException("extraDetails");
            }

            // These lists are shared with the pre-rollback action below and record what this call
            // has created on disk.
            var filesCreated = new List<string>();
            var directoriesCreated = new List<string>();

            var vmName = extraDetails.VmName;

            logger.Trace(this, currentMethod, "Starting transaction");
            Dictionary<string, ulong> fileIds = null;
            // Fetched once and reused for every config file in the loop.
            var hyperVRestoreOperations = hyperVRestoreOperationsBuilder(Vm.VmId, logger);

            PerformTransaction(
                () =>
                {
                    // These checks sit inside the transaction, so they hold atomically with the
                    // state change and db.AddVersion below.
                    if (IsRollbackNeeded)
                    {
                        throw new Exception("Rollback is needed");
                    }

                    if (IsVmAttached)
                    {
                        throw new Exception("A vm is currently attached");
                    }

                    var versionsCount = db.CommittedVersionsCount;
                    logger.Trace(this, currentMethod, string.Format("Committed versions count: {0}", versionsCount));

                    // The latest committed version before this one. It becomes the parent of every
                    // differencing disk and stays default when the repository has no committed
                    // versions.
                    var previousVersion = (versionsCount == 0) ? default(DateTime) : db.LatestCommittedVersion;
                    logger.Trace(this, currentMethod, "Previous version: " + ReplicationRepositoryPathProvider.FormatDateTime(previousVersion));

                    // CommitVersion requires this Updating state and refuses to commit otherwise.
                    State = VmFolderState.Updating;
                    logger.Trace(this, currentMethod, "State set to UPDATING");

                    // Returns file identifier to file id, one entry per file of the new version.
                    // The loop below creates one file for each entry.
                    fileIds = db.AddVersion(fileDescriptors, versionTimestamp, isMilestone, isAppConsistent, configurationVersion);
                    logger.Trace(this, currentMethod, "New version created in database");

                    foreach (var file in fileIds)
                    {
                        logger.Trace(this, currentMethod, string.Format("fileId: ({0:X16}) {0,20} - {1}", file.Value, file.Key));
                    }
                    logger.Trace(this, currentMethod, "File id list complete");

                    //saving extra details in database so that it's updated when new version is fully committed
                    db.TempExtraDetails = extraDetails;
                    logger.Trace(this, currentMethod, "Saved extraDetails in db: " + JsonConvert.SerializeObject(extraDetails));

                    // Null OS details become an empty string. OsExtraInfo is set immediately,
                    // while the temporary copy is promoted by CommitVersion.
                    var extra = OSExtraDetails ?? String.Empty;

                    OsExtraInfo = extra;
                    TempOsExtraInfo = extra; //saving extra info in database so that it's updated when new version is fully committed

                    logger.Trace(this, currentMethod, "Saved ExtraInfo in DB: " + OSExtraDetails);

                    // Read inside the transaction, so it already includes the new version's files;
                    // ConfigPath receives this list.
                    var attachedFiles = Files(versionTimestamp);

                    foreach (var fileIdPair in fileIds)
                    {
                        var fileName = fileIdPair.Key;
                        var fileId = fileIdPair.Value;
                        logger.Trace(this, currentMethod, string.Format("Processing file: ({0:X16}) {0,20} - {1}", fileId, fileName));

                        string chainFolder;
                        string replicationFilePath;

                        // Files that may form chains live in a per-file chain folder, with one
                        // file per version named after the source file.
                        if (ReplicationRepositoryPathProvider.IsChainAllowedForFile(fileIdPair.Key))
                        {
                            chainFolder = Paths.FileChainPath(Vm, fileId);
                            logger.Trace(this, currentMethod, "Chain folder: " + chainFolder);

                            replicationFilePath = Paths.FileChainVersionPath(Vm, fileId, versionTimestamp, Path.GetFileName(fileName));
                            logger.Trace(this, currentMethod, "Replication file path: " + replicationFilePath);
                        }
                        else
                        {
                            // Other files go to a config path for this version. The final argument
                            // is the inverse of deltaMode.
                            replicationFilePath = Paths.ConfigPath(Vm, versionTimestamp, fileName, attachedFiles, hyperVRestoreOperations, !deltaMode);
                            logger.Trace(this, currentMethod, "Replication file path: " + replicationFilePath);

                            // Separators are normalized before the directory is taken, so a path
                            // using '/' still yields its parent folder.
                            chainFolder = Lannoto.Base.IO.Paths.GetDirectoryName(replicationFilePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
                            logger.Trace(this, currentMethod, "Chain folder: " + chainFolder);

                            if (!FolderOp.Exists(chainFolder))
                            {
                                logger.Trace(this, currentMethod, "Creating chain folder");
                                FolderOp.Create(chainFolder);
                            }
                        }

                        // The descriptor is matched by trimmed identifier, ignoring case. A
                        // missing match throws, which rolls the transaction back and runs the
                        // cleanup action.
                        var fileDescriptor = Array.Find(fileDescriptors, x => string.Equals(x.FileIdentifier.Trim(), fileName, StringComparison.OrdinalIgnoreCase));
                        if (fileDescriptor == null)
                        {
                            throw new Exception("Could not find file descriptor");
                        }
                        logger.Trace(this, currentMethod, "File descriptor found");

                        // When the database says this file's chain starts at this very timestamp,
                        // a new chain begins; otherwise the file extends the chain from
                        // previousVersion.
                        if (db.FileStartVersion(fileId) == versionTimestamp)
                        {
                            logger.Trace(this, currentMethod, "Starting a new chain");
                            if (!FolderOp.Exists(chainFolder))
                            {
                                logger.Trace(this, currentMethod, "Chain folder does not exist. creating");
                                directoriesCreated.Add(chainFolder);
                                FolderOp.Create(chainFolder);
                                logger.Trace(this, currentMethod, "Created");
                            }

                            // A directory or an existing file at the target path aborts the
                            // version rather than overwriting anything.
                            if (FolderOp.Exists(replicationFilePath))
                            {
                                throw new Exception(@"""" + replicationFilePath + @""" is a directory");
                            }

                            if (FileOp.Exists(replicationFilePath))
                            {
                                throw new Exception(@"""" + replicationFilePath + @""" already exists");
                            }
                            // Recorded before the file is created, so a partly created file is
                            // also removed by the cleanup action.
                            filesCreated.Add(replicationFilePath);

                            if (ReplicationRepositoryPathProvider.IsChainAllowedForFile(fileName))
                            {
                                logger.Trace(this, currentMethod, "Retrieving file length");
                                Guid newGuid = Guid.NewGuid();
                                // A file name that is not a legacy Hyper-V VHD gets a VHDX disk.
                                var vhdx = !Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes.IsHyperVLegacyVHD(fileName);
                                logger.Trace(this, currentMethod, "Creating dynamic disk\nlength: "
                                    + fileDescriptor.Size + "\nblock:  " + fileDescriptor.BlockSize + "\nguid:   " + newGuid + "\nsector: " + fileDescriptor.SectorSize + "\nvhdx:   " + vhdx);

                                CreateFullDisk(vhdx, replicationFilePath, fileDescriptor.Size, fileDescriptor.BlockSize, newGuid, fileDescriptor.SectorSize);
                                logger.Trace(this, currentMethod, "Disk created");
                            }
                            else
                            {
                                logger.Trace(this, currentMethod, "Creating raw file");
                                // Non-disk files are created empty with CreateNew, which fails if
                                // the file appeared in the meantime.
                                using (new CompatibleFileStream(replicationFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
                                {
                                }
                                logger.Trace(this, currentMethod, "File created");
                            }
                        }
                        else
                        {
                            logger.Trace(this, currentMethod, "Adding a new version to existing chain");
                            // An incremental file needs a previously committed version to hang
                            // from.
                            if (previousVersion == default(DateTime))
                            {
                                throw new Exception("cannot have an incremental version as the first version");
                            }


                            if (!FolderOp.Exists(chainFolder))
                            {
                                throw new Exception("chain folder does not exist");
                            }

                            if (FolderOp.Exists(replicationFilePath))
                            {
                                throw new Exception(@"""" + replicationFilePath + @""" is a directory");
                            }

                            if (FileOp.Exists(replicationFilePath))
                            {
                                throw new Exception(@"""" + replicationFilePath + @""" already exists");
                            }

                            if (ReplicationRepositoryPathProvider.IsChainAllowedForFile(fileName))
                            {
                                // The parent is the same file id and name at previousVersion. For
                                // file id 7 committed at T1, the disk for T2 is created as a
                                // differencing disk over the T1 chain file of id 7.
                                var previousVersionFilePath = Paths.FileChainVersionPath(Vm, fileId, previousVersion, Path.GetFileName(fileName));
                                logger.Trace(this, currentMethod, "Previous version file path: " + previousVersionFilePath);

                                if (FolderOp.Exists(previousVersionFilePath))
                                {
                                    throw new Exception(@"""" + previousVersionFilePath + @""" is a directory");
                                }

                                // The parent must already exist as a file; otherwise the version
                                // is aborted before any disk is created.
                                if (!FileOp.Exists(previousVersionFilePath))
                                {
                                    throw new Exception(@"""" + previousVersionFilePath + @""" does not exist");
                                }
                                filesCreated.Add(replicationFilePath);

                                var vhdx = !Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes.IsHyperVLegacyVHD(fileName);
                                logger.Trace(this, currentMethod, "Creating differencing disk with length " + fileDescriptor.Size + ". vhdx: " + vhdx);
                                CreateDifferencingDisk(vhdx, replicationFilePath, previousVersionFilePath, fileDescriptor.Size);
                                logger.Trace(this, currentMethod, "Disk created");
                            }
                            else
                            {
                                logger.Trace(this, currentMethod, "Creating raw file");
                                using (new CompatibleFileStream(replicationFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
                                {
                                }
                                logger.Trace(this, currentMethod, "File created");
                            }
                        }

                        // Locking down the file
                        NativeMethods.SetReadonlyFileAttribute(replicationFilePath);
                    }

                    logger.Trace(this, currentMethod, "All files created");
                },
                () =>
                {
                    // Runs before the transaction rolls back. Files are removed before the folders
                    // that held them, and each failure is only logged so the remaining items are
                    // still attempted.
                    foreach (var file in filesCreated)
                    {
                        try
                        {
                            logger.Trace(this, currentMethod, "Deleting file: " + file);
                            if (FileOp.Exists(file))
                            {
                                FileOp.SafeDeleteEx(file, deleteWait);
                            }
                            logger.Trace(this, currentMethod, "Deleted");
                        }
                        catch (Exception e)
                        {
                            logger.Trace(this, currentMethod, "An error occurred while deleting file", e);
                        }
                    }

                    foreach (var dir in directoriesCreated)
                    {
                        try
                        {
                            if (FolderOp.Exists(dir))
                            {
                                logger.Trace(this, currentMethod, "Deleting folder: " + dir);
                                FolderOp.Delete(dir, null);
                                var t = DateTime.UtcNow;

                                // Folder deletion is polled for up to deleteWait (10 seconds). A
                                // folder that remains raises an exception, which the catch below
                                // only logs.
                                while (DateTime.UtcNow - t < deleteWait && FolderOp.Exists(dir))
                                {
                                    Thread.Sleep(100);
                                }

                                if (FolderOp.Exists(dir))
                                {
                                    throw new Exception("Could not delete folder: " + dir);
                                }
                                logger.Trace(this, currentMethod, "Deleted");
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Trace(this, currentMethod, "An error occurred while deleting folder", e);
                        }
                    }
                }
                );
            // The milestone marker is written after the transaction has succeeded. A failure here
            // is logged and does not undo the version.
            if (isMilestone)
            {
                string path = null;
                try
                {
                    if (!string.IsNullOrEmpty(vmName))
                    {
                        path = Paths.VmDetailsPath(Vm, vmName);
                        // An empty hidden file is created or truncated at the VM details path for
                        // this VM name.
                        using (new CompatibleFileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, FileOp.FileAttrib.Hidden, logger))
                        {
                            //just creating file for reference purpose
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Failed to save vm details for file path: " + path, e);
                }

            }
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Uncommitted version created");
            // Set inside the transaction; if the transaction throws, that exception propagates and
            // nothing is returned.
            return fileIds;
        }

        /// <summary>
        /// Keeps every mapping newer than the newest milestone, plus that milestone itself, and
        /// deletes the mapping and CRC files of all older versions. It then drops the database
        /// entries older than that milestone. Nothing is deleted when no milestone exists.
        /// </summary>
        protected virtual void PerformMaintenance(CancellationToken token)
        {
            lock (dbPath)
            {
                var mappings = db.Mappings.ToArray();

                // Reversed so the scan runs newest first.
                Array.Reverse(mappings);

                DateTime lastKeptMilestone = default(DateTime);

                for (int i = 0; i < mappings.Length; i++)
                {
                    // Example with mappings M1(milestone), D2, M3(milestone), D4 from oldest to
                    // newest: the scan sees D4 (kept), then M3 (kept and recorded), then D2 and
                    // M1, whose files are deleted.
                    if (lastKeptMilestone != default(DateTime))
                    {
                        var mappingPath = Paths.MappingPath(Vm, mappings[i].Version, mappings[i].IsMilestone);

                        if (FileOp.Exists(mappingPath))
                        {
                            FileOp.SafeDeleteEx(mappingPath, deleteWait);
                        }

                        // The CRC file that CommitVersion wrote beside the mapping is removed
                        // together with it.
                        mappingPath = Paths.MappingCrcPath(Vm, mappings[i].Version);
                        if (FileOp.Exists(mappingPath))
                        {
                            FileOp.SafeDeleteEx(mappingPath, deleteWait);
                        }
                    }
                    else if (mappings[i].IsMilestone)
                    {
                        lastKeptMilestone = mappings[i].Version;
                    }
                }

                // Delete all extra mapping databases
                if (lastKeptMilestone != default(DateTime))
                {
                    // Database entries are removed only once a kept milestone is known, matching
                    // the file deletions above.
                    db.DeleteEarlyMappingDatabases(lastKeptMilestone);
                }
            }
        }

        /// <summary>
        /// Empties a folder but keeps the folder itself, and returns the same path so callers can
        /// write FolderOp.Delete(CleanupFolder(p), ...).
        /// </summary>
        protected string CleanupFolder(string path)
        {
            var currentMethod = System.Reflection.MethodInfo.GetCurrentMethod();
            logger.Trace(this, currentMethod, "Cleaning up folder: " + path);

            foreach (string attachedDiskFolder in FolderSearch.GetDirectories(path))
            {
                logger.Trace(this, currentMethod, "Found directory: " + attachedDiskFolder);

                logger.Trace(this, currentMethod, "deleting directory");
                FolderOp.Delete(attachedDiskFolder, null);

                DateTime t = DateTime.UtcNow;
                // Each subfolder deletion is polled for up to deleteWait (10 seconds); one that
                // remains stops the cleanup with an exception.
                while (DateTime.UtcNow - t < deleteWait && FolderOp.Exists(attachedDiskFolder))
                {
                    Thread.Sleep(100);
                }

                if (FolderOp.Exists(attachedDiskFolder))
                {
                    throw new Exception("Could not delete directory folder");
                }

                logger.Trace(this, currentMethod, "Directory deleted");
            }

            // Files are deleted after the subfolders, each with the same deleteWait.
            foreach (string attachedFile in FolderSearch.GetFilePattern(path, "*"))
            {
                logger.Trace(this, currentMethod, "Deleting file");
                FileOp.SafeDeleteEx(attachedFile, deleteWait);
                logger.Trace(this, currentMethod, "File deleted");
            }

            return path;
        }

        /// <summary>
        /// Empties and deletes the live folder for the given details. It does so only when a live
        /// folder is recorded, and any failure is logged rather than thrown.
        /// </summary>
        protected void CleanupVolatileFolder(ReplicationExtraDetails attachDetails)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(VolatileLiveFolder))
                {
                    // PrepareVolatileLiveFolder first replaces the recorded folder if the customer
                    // or VM name differ, and the path it returns is the one removed.
                    var prepareVolatileLiveFolderPath = PrepareVolatileLiveFolder(attachDetails.CustomerDisplayName, attachDetails.VmName);

                    if (FolderOp.Exists(prepareVolatileLiveFolderPath))
                    {
                        FolderOp.Delete(CleanupFolder(prepareVolatileLiveFolderPath), null);
                    }
                }
            }
            catch (Exception e)
            {
                logger.TraceWarning(
                    this,
                    MethodInfo.GetCurrentMethod(),
                    "Failed to cleanup volatile folder for " + attachDetails.VmName,
                    e);
            }
        }

        /// <summary>
        /// Copies a folder tree recursively. Relative names are taken by stripping "from" plus one
        /// separator from each path, so "from" must be given without a trailing separator.
        /// </summary>
        protected void CopyDirectory(string from, string to)
        {
            foreach (var dir in FolderSearch.GetDirectories(from))
            {
                var destDir = Path.Combine(to, dir.Substring(from.Length + 1));
                FolderOp.Create(destDir);

                CopyDirectory(dir, destDir);
            }

            foreach (var file in FolderSearch.GetFilePattern(from, "*"))
            {
                var destFile = Path.Combine(to, file.Substring(from.Length + 1));

                FileOp.SafeCopy(file, destFile, true, true);

                // Chain and config files are marked read-only in AddVersion; the copies have that
                // flag cleared so they can be written.
                NativeMethods.ClearReadonlyFileAttribute(destFile);
            }
        }

        protected void PerformTransaction(Action action)
        {
            PerformTransaction(action, null);
        }

        /// <summary>
        /// The action runs under `lock (dbPath)` inside a database transaction, and
        /// preRollbackAction may be null. Property setters used inside the action take the same
        /// monitor again, which the reentrant C# lock allows.
        /// </summary>
        protected void PerformTransaction(Action action, Action preRollbackAction)
        {
            lock (dbPath)
            {
                db.PerformImmediateTransaction(action, null, preRollbackAction, null);
            }
        }

        /// <summary>
        /// Hook run inside the transaction that moves State to partially committed; throwing here
        /// keeps the version uncommitted and leads to an abort.
        /// </summary>
        protected virtual void PerformCommitCheck() { }

        /// <summary>
        /// Commits the latest uncommitted version that was created with AddVersion and is marked as complete
        /// </summary>
        /// <param name="uploadedMappingPath">Path to an uploaded mapping for this version</param>
        /// <param name="uploadedMappingCRC">Crc32 CRC32 of uploaded file, NOT the embedded mapping CRC.</param>
        /// <param name="stateChange">Action to be called to update the session status</param>
        /// <param name="token">Cancellation token to cancel current operation</param>
        /// <param name="flushQueue">Blocking call to dispatch any pending writes to all files</param>
        internal void CommitVersion(
            string uploadedMappingPath,
            uint uploadedMappingCRC,
            Action<ReplicationSessionStatus> stateChange,
            CancellationToken token,
            Action flushQueue)
        {
            // Completes the version staged by AddVersion and reports progress through stateChange.
            // The sequence is: verify and store the uploaded mapping, partially commit,
            // FinalizeFiles, fully commit in one transaction, rebuild the live folder, then prune
            // mappings. Failures before full commit trigger PerformAbort, and cancellation is
            // rethrown as is.
            MethodBase currentMethod = MethodInfo.GetCurrentMethod();
            if (mode != ReplicationOpenMode.Add)
            {
                throw new Exception("Repository must be opened in Add mode");
            }

            // Stays true until the full-commit transaction has succeeded; from then on, errors no
            // longer abort the version.
            bool mustRollback = true;

            try
            {
                logger.Trace(this, currentMethod, "Committing version");

                stateChange(ReplicationSessionStatus.Running);
                logger.Trace(this, currentMethod, "Session state set to Running");

                token.ThrowIfCancellationRequested();

                // Only a version left in Updating by AddVersion can be committed.
                if (State != VmFolderState.Updating)
                {
                    throw new Exception("Folder was not in UPDATING state");
                }

                logger.Trace(this, currentMethod, "Flushing queue");
                // Must finish before the uncommitted version is read and finalized, so all pending
                // writes have reached the version's files.
                flushQueue();
                logger.Trace(this, currentMethod, "Queue flushed");

                token.ThrowIfCancellationRequested();

                logger.Trace(this, currentMethod, "Retrieving uncommitted version");
                DateTime uncommittedVersion;
                bool isMilestone;

                lock (dbPath)
                {
                    // Returns the timestamp and milestone flag of the version that AddVersion
                    // staged.
                    db.UncommittedVersion(out uncommittedVersion, out isMilestone);
                }
                logger.Trace(this, currentMethod, "Version retrieved: " + ReplicationRepositoryPathProvider.FormatDateTime(uncommittedVersion) + (isMilestone ? " - milestone" : ""));

                token.ThrowIfCancellationRequested();

                State = VmFolderState.CopyingMapping;
                logger.Trace(this, currentMethod, "State set to CopyingMapping");

                // The milestone flag is part of the mapping path, and PerformMaintenance uses the
                // same flag when it deletes that mapping.
                var mappingPath = Paths.MappingPath(Vm, uncommittedVersion, isMilestone);
                logger.Trace(this, currentMethod, "Target mapping path: " + mappingPath);

                logger.Trace(this, currentMethod, "Uploaded mapping path: " + uploadedMappingPath);

                if (uploadedMappingPath == null)
                {
                    throw new ArgumentNullException("uploadedMappingPath");
                }

                try
                {
                    stateChange(ReplicationSessionStatus.CopyingMapping);
                    logger.Trace(this, currentMethod, "Session state set to CopyingMapping");
                    logger.Trace(this, currentMethod, "Moving file");
                    // The uploaded file is moved, not copied, so the catch below must also check
                    // the target path when cleaning up.
                    FileOp.SafeMove(uploadedMappingPath, mappingPath, false);
                    logger.Trace(this, currentMethod, "Checking mapping crc");

                    // The running CRC is seeded with uint.MaxValue and fed 2 MiB at a time. A 5
                    // MiB mapping is read as 2, 2 and 1 MiB chunks, and a read of zero bytes
                    // before the end raises an EOF error.
                    uint computedCrc = uint.MaxValue;
                    using (CompatibleFileStream mfs = new CompatibleFileStream(mappingPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] buffer = new byte[2 * 1024 * 1024];
                        long rem = mfs.Length;

                        while (rem > 0)
                        {
                            int count = (int)Math.Min(mfs.Length, buffer.Length);
                            if ((count = mfs.Read(buffer, 0, count)) == 0)
                            {
                                throw new Exception("Unexpected EOF while checking mapping CRC");
                            }

                            computedCrc = CRC32Builder.ComputeChecksum(buffer, 0, count, computedCrc);
                            rem -= count;
                        }
                    }

                    // The check passes only when AppendWithCrc of the expected value and the
                    // computed running value returns zero; any other result aborts with both
                    // values in hex.
                    if (CRC32Builder.AppendWithCrc(uploadedMappingCRC, computedCrc) != 0)
                    {
                        throw new Exception(string.Format("Mapping file CRC mismatch. Expected {0:X8}, got {1:X8}", uploadedMappingCRC, computedCrc));
                    }

                    string crcPath = Paths.MappingCrcPath(Vm, uncommittedVersion);
                    logger.Trace(this, currentMethod, "Writing mapping crc to " + crcPath);

                    // An existing directory or file at the CRC path aborts the commit instead of
                    // overwriting an earlier CRC.
                    if (Directory.Exists(crcPath))
                    {
                        throw new Exception(@"""" + crcPath + @""" is a directory");
                    }

                    if (File.Exists(crcPath))
                    {
                        throw new Exception(@"""" + crcPath + @""" already exists");
                    }

                    using (CompatibleFileStream cfs = new CompatibleFileStream(crcPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
                    {
                        cfs.WriteByte((byte)(computedCrc & 0xFF));
                        // The shifts modify computedCrc, so after these four writes it no longer
                        // holds the checksum. The bytes go out low byte first; 0x12345678 is
                        // written as 78 56 34 12, which is the order MappingCrc reads back.
                        cfs.WriteByte((byte)((computedCrc >>= 8) & 0xFF));
                        cfs.WriteByte((byte)((computedCrc >>= 8) & 0xFF));
                        cfs.WriteByte((byte)((computedCrc >>= 8) & 0xFF));
                    }

                    logger.Trace(this, currentMethod, "Mapping copied successfully");
                    token.ThrowIfCancellationRequested();

                    lock (dbPath)
                    {
                        // The mapping is registered in the database only after its file and CRC
                        // file are both in place.
                        db.AddMappingDatabase(uncommittedVersion, isMilestone);
                    }
                }
                catch
                {
                    // Both the uploaded file and the moved copy are removed before rethrowing, so
                    // a failed commit leaves no mapping for this version.
                    if (FileOp.Exists(uploadedMappingPath))
                    {
                        FileOp.SafeDeleteEx(uploadedMappingPath, deleteWait);
                    }

                    if (FileOp.Exists(mappingPath))
                    {
                        FileOp.SafeDeleteEx(mappingPath, deleteWait);
                    }

                    throw;
                }

                // The partially committed state differs by mode and is set in the same transaction
                // as the subclass check.
                PerformTransaction(() =>
                {
                    PerformCommitCheck();
                    State = deltaMode ? VmFolderState.PartiallyCommittedDelta : VmFolderState.PartiallyCommittedFile;
                });
                stateChange(ReplicationSessionStatus.WaitingForMerge);

                FinalizeFiles(uncommittedVersion, token);

                ReplicationExtraDetails tempExtraDetails;
                lock (dbPath)
                {
                    // These are the details that AddVersion staged; their customer and VM names
                    // choose the live folder.
                    tempExtraDetails = db.TempExtraDetails;
                }

                logger.Trace(this, currentMethod, "Starting transaction");

                // Called before the full-commit transaction opens, because it takes file locks
                // with waits of up to five minutes and runs transactions of its own.
                string livePath = PrepareVolatileLiveFolder(tempExtraDetails.CustomerDisplayName, tempExtraDetails.VmName);
                PerformTransaction(
                    () =>
                    {
                        logger.Trace(this, currentMethod, "Committing");
                        // Marks the version fully committed and promotes the staged extra details
                        // and OS info in the same transaction. If anything later in the action
                        // throws, the transaction rolls back as a whole.
                        db.FullyCommit();

                        logger.Trace(this, currentMethod, "Committing ExtraDetails in db");
                        db.ExtraDetails = db.TempExtraDetails;
                        db.OsExtraInfo = db.TempOsExtraInfo;

                        logger.Trace(this, currentMethod, "Setting state to CLEAN");
                        State = VmFolderState.Clean;

                        token.ThrowIfCancellationRequested();

                        logger.Trace(this, currentMethod, "Writing extraDetails");
                        // The extra-details file is rewritten inside the transaction, so
                        // ReadExtraDetails finds the new details once the commit has succeeded.
                        WriteExtraDetails((string)tempExtraDetails);

                        logger.Trace(this, currentMethod, "Cleaning up vm folder");
                        // The live folder is emptied so PrepareVmForAttach writes the new version
                        // into a clean folder.
                        CleanupFolder(livePath);

                        logger.Trace(this, currentMethod, "Preparing latest version of vm for manual attach purposes");
                        Tuple<string, string, string>[] configuration;
                        SortedList<string, string> placeholders;
                        PrepareVmForAttach(uncommittedVersion, livePath, String.Empty, out configuration, out placeholders);

                        logger.Trace(this, currentMethod, "Latest vm prepared");
                    });

                logger.Trace(this, currentMethod, "Committed");

                // From here on the version is committed; a failure in maintenance still reports
                // Error and rethrows, but no abort follows.
                mustRollback = false;
                logger.Trace(this, currentMethod, "Setting session state to WaitingForMerge");
                stateChange(ReplicationSessionStatus.WaitingForMerge);

                // Old mappings are pruned only after the new mapping and its milestone status are
                // committed.
                PerformMaintenance(token);

                logger.Trace(this, currentMethod, "Setting session state to Success");
                stateChange(ReplicationSessionStatus.Success);
            }
            catch (OperationCanceledException e)
            {
                // Cancellation skips both PerformAbort and the Error status; the repository is
                // left as the cancelled step found it.
                logger.Trace(this, currentMethod, "Operation was canceled", e);
                throw;
            }
            catch (Exception e)
            {
                logger.Trace(this, currentMethod, "An error occurred while committing", e);

                // Abort happens only before full commit. Errors from PerformAbort are logged so
                // that the original exception is the one rethrown.
                if (mustRollback)
                {
                    try
                    {
                        logger.Trace(this, currentMethod, "Setting session state to WaitingForRollback");
                        stateChange(ReplicationSessionStatus.WaitingForRollback);
                        logger.Trace(this, currentMethod, "Aborting newly created version");
                        PerformAbort(token);
                        logger.Trace(this, currentMethod, "Version was aborted");
                    }
                    catch (Exception re)
                    {
                        logger.Trace(this, currentMethod, "An error occurred while aborting", re);
                    }
                }

                logger.Trace(this, currentMethod, "Setting session state to Error");
                stateChange(ReplicationSessionStatus.Error);
                throw;
            }
            finally
            {
                logger.Trace(this, currentMethod, "Operation completed successfully");
            }

        }

        /// <summary>
        /// Grants full control on every file under the live folder to the account named after the
        /// attach GUID under the virtual-machine domain. It also breaks inheritance while keeping
        /// the inherited rules. Every failure is logged and none is thrown.
        /// </summary>
        protected void SetMakeLiveFolderFilePermissions(string liveFolderPath, Guid attachGuid)
        {
            var currentMethod = MethodInfo.GetCurrentMethod();

            try
            {
                logger.Trace(this, currentMethod, "Starting setting of permissions for: " + liveFolderPath);

                // Recursive, so files in nested folders get the rule too. An empty folder leaves
                // everything unchanged.
                IEnumerable<string> filePaths = FolderSearch.GetFilePatternRecursive(liveFolderPath, "*")?.ToList();

                if (filePaths.Any())
                {
                    // Used as the domain part when the SID translation below fails.
                    var ntUser = "NT VIRTUAL MACHINE";

                    try
                    {
                        // hyper-v on win16 and up doesn't run vm under user group that will actually be provisioned
                        // rather runs under NT Virtual Machine. To resolve issue on all OS we do an sid translation instead
                        // OF original script : & icacls "$ReplicationAttachFolder" /grant '"NT Virtual Machine\${AttachVmGuid}":(OI)(CI)F'
                        var hyperVSid = new SecurityIdentifier("S-1-5-83-0").Translate(typeof(NTAccount)).ToString();
                        // Keeps only the domain part before the backslash of the translated
                        // account name.
                        ntUser = hyperVSid.Substring(0, hyperVSid.IndexOf(@"\", StringComparison.Ordinal));
                        logger.Trace(this, currentMethod, string.Format("Resolved S-1-83-0 to: {0}", hyperVSid));
                        logger.Trace(this, currentMethod, string.Format("Final User Name: {0}", ntUser));

                    }
                    catch (Exception e)
                    {
                        logger.TraceWarning(this, currentMethod, "Unable to resolve S-1-83-0 ERROR: ", e);
                    }

                    foreach (var filePath in filePaths)
                    {
                        logger.Trace(this, currentMethod, string.Format("Setting permissions on : {0}", filePath));
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            var fileSecurity = File.GetAccessControl(filePath);
                            // The account is "<domain>\<attachGuid>", with the GUID in hyphenated
                            // "D" format.
                            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                                                        $"{ntUser}\\{attachGuid.ToString("D")}",
                                                        FileSystemRights.FullControl,
                                                        AccessControlType.Allow));
                            // Protects the file from inherited rules while copying the currently
                            // inherited ones as explicit rules, so access granted so far remains.
                            fileSecurity.SetAccessRuleProtection(true, true);
                            File.SetAccessControl(filePath, fileSecurity);
                        }
                    }
                }

                logger.Trace(this, currentMethod, "Permissions Set");
            }
            catch (Exception e)
            {
                logger.TraceWarning(this, currentMethod, "Failed to set make live folder permissions", e);
            }
        }


        /// <summary>
        /// Gets the replication mapping file path, split or merged, for the latest fully committed version
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="crc">The crc of the mapping file generated</param>
        /// <returns></returns>
        public string GetLatestMappingPath(
            CancellationToken cancellationToken,
            out uint crc
            )
        {
            // Finds the newest fully committed version and builds a compressed, fully merged
            // mapping for it, returning its path and CRC. It throws when no committed version
            // exists.
            DateTime latestVersion;

            lock (dbPath)
            {
                latestVersion = Versions.LastOrDefault(x => x.FullyCommitted).Version;
            }

            if (latestVersion == default(DateTime))
            {
                throw new Exception("No versions are present in replication");
            }

            // The compress argument is true, so crc is always computed on this path.
            return BuildMappingPath(true, latestVersion, cancellationToken, out crc);
        }

        /// <summary>
        /// Merges every mapping database up to the given version into one file in the provider's
        /// temporary folder, which Dispose also disposes. crc stays 0 unless compress is true.
        /// </summary>
        protected string BuildMappingPath(bool compress, DateTime version, CancellationToken cancellationToken, out uint crc)
        {
            crc = 0;
            var vmId = new VirtualMachineIdentifier(Vm.VmId, Vm.ClusterId, Vm.CustomerId);
            // The file name comes from MappingDatabaseHelper and depends on VM, version and
            // compression, so repeated calls for the same version target the same temp path.
            var replicationMappingFile = MappingDatabaseHelper.GetMappingFileName(vmId, version, compress, true);
            var replicationMappingPath = Path.Combine(tempFolder.FolderPath, replicationMappingFile);

            lock (dbPath)
            {
                // Delta db path
                var mappings = db.Mappings.ToArray();

                // Mapping db path
                var mappingDbPath = Paths.MappingRootFolder(Vm);

                // The merge runs under `lock (dbPath)` with the current mapping list, so no
                // mapping can be added or pruned while it is in progress.
                MappingDatabaseHelper.FullyMergeMappingDatabase(vmId, version, mappingDbPath, mappings, replicationMappingPath, tempFolder.FolderPath, compress, default(CompressionAlgorithm), Lannoto.Store.Foundation.Providers.Common.Constants.ChannelExpressDegreeOfParallelism, cancellationToken);

                if (compress)
                {
                    using (var crcStream = new CompatibleFileStream(replicationMappingPath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOp.FileAttrib.Hidden, logger))
                    {
                        crc = CRC32Builder.ComputeChecksum(crcStream, cancellationToken);
                    }
                }
            }

            return replicationMappingPath;
        }

        /// <summary>
        /// True if a vm has been attached and hasn't been detached, false otherwise
        /// </summary>
        public bool IsVmAttached
        {
            get
            {
                lock (dbPath)
                {
                    // "Attached" means at least one version is Locked. AddVersion and
                    // ResetRepository refuse to run while this is true.
                    return db.Versions.Any(x => x.Locked);
                }
            }
        }

        /// <summary>
        /// Guid of currently attached vm
        /// </summary>
        protected Guid AttachGuid
        {
            get
            {
                // Attach-related fields live in the database and are read and written under `lock
                // (dbPath)`, like every other database field.
                lock (dbPath)
                {
                    return db.AttachGuid;
                }
            }
            set
            {
                lock (dbPath)
                {
                    db.AttachGuid = value;
                }
            }
        }

        /// <summary>
        /// Name of currently attached vm
        /// </summary>
        protected string AttachName
        {
            get
            {
                lock (dbPath)
                {
                    return db.AttachName;
                }
            }
            set
            {
                lock (dbPath)
                {
                    db.AttachName = value;
                }
            }
        }

        /// <summary>
        /// Extra details of currently attached vm
        /// </summary>
        protected ReplicationExtraDetails AttachExtraDetails
        {
            get
            {
                lock (dbPath)
                {
                    return db.AttachExtraDetails;
                }
            }
            set
            {
                lock (dbPath)
                {
                    db.AttachExtraDetails = value;
                }
            }
        }

        /// <summary>
        /// Name of the attached folder
        /// </summary>
        protected string AttachFolder
        {
            get
            {
                // Stored relative to UserDataPath and empty when none is recorded;
                // CreateAttachFolder sets it.
                lock (dbPath)
                {
                    return db.AttachFolder;
                }
            }
            set
            {
                lock (dbPath)
                {
                    db.AttachFolder = value;
                }
            }
        }

        /// <summary>
        /// Folder containing the live follower
        /// </summary>
        protected string VolatileLiveFolder
        {
            get
            {
                // Stored relative to UserDataPath. PrepareVolatileLiveFolder keeps it consistent
                // with the two recorded names below.
                lock (dbPath)
                {
                    return db.VolatileLiveFolder;
                }
            }
            set
            {
                lock (dbPath)
                {
                    db.VolatileLiveFolder = value;
                }
            }
        }

        /// <summary>
        /// Customer name held in VolatileLiveFolder
        /// </summary>
        protected string VolatileLiveFolderCustomerName
        {
            get
            {
                lock (dbPath)
                {
                    return db.VolatileLiveFolderCustomerName;
                }
            }
            set
            {
                lock (dbPath)
                {
                    db.VolatileLiveFolderCustomerName = value;
                }
            }
        }

        /// <summary>
        /// VM name held in VolatileLiveFolder
        /// </summary>
        protected string VolatileLiveFolderVmName
        {
            get
            {
                lock (dbPath)
                {
                    return db.VolatileLiveFolderVmName;
                }
            }
            set
            {
                lock (dbPath)
                {
                    db.VolatileLiveFolderVmName = value;
                }
            }
        }

        /// <summary>
        /// OS details for the attached backup version
        /// </summary>
        protected string OsExtraInfo
        {
            get
            {
                // AddVersion sets this immediately; CommitVersion later overwrites it from
                // TempOsExtraInfo.
                lock (dbPath)
                {
                    return db.OsExtraInfo;
                }
            }
            set
            {
                lock (dbPath)
                {
                    db.OsExtraInfo = value;
                }
            }
        }

        /// <summary>
        /// Temp OS info
        /// </summary>
        protected string TempOsExtraInfo
        {
            get
            {
                // Staged by AddVersion and promoted to OsExtraInfo in CommitVersion's full-commit
                // transaction.
                lock (dbPath)
                {
                    return db.TempOsExtraInfo;
                }
            }
            set
            {
                lock (dbPath)
                {
                    db.TempOsExtraInfo = value;
                }
            }
        }

        /// <summary>
        /// Extra details written in committed folder
        /// </summary>
        public ReplicationExtraDetails ExtraDetails
        {
            get
            {
                // The committed details, changed only when CommitVersion promotes the temporary
                // details.
                lock (dbPath)
                {
                    return db.ExtraDetails;
                }
            }
        }

        /// <summary>
        /// Serialized once and written as the initial extra-details file for a new VM.
        /// </summary>
        protected static readonly string defaultExtraDetails = JsonConvert.SerializeObject(new ReplicationExtraDetails());

        /// <summary>
        /// Only uppercase letters and digits in 8-4-4-4-12 groups match, because no IgnoreCase
        /// option is given. "ABCDEF12-3456-7890-ABCD-EF1234567890" matches, the lowercase form does
        /// not.
        /// </summary>
        protected static readonly Regex GuidFormatRegex =
            new Regex(@"^[A-Z0-9]{8}(-[A-Z0-9]{4}){3}-[A-Z0-9]{12}$", RegexOptions.Compiled);

        // To detect redundant calls
        protected bool disposedValue = false;

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Set first, so a second Dispose call, including the one Destroy makes, does
                    // nothing.
                    disposedValue = true;

                    var currentMethod = MethodInfo.GetCurrentMethod();

                    logger.Trace(this, currentMethod, "Disposing repository provider");

                    optionsManager?.Dispose();

                    // The lock is released through the disposing thread's connection, then every
                    // thread's connection is disposed. A failure to release is logged and does not
                    // stop disposal.
                    lock (dbPath)
                    {
                        if (dbConnections != null)
                        {
                            try
                            {
                                logger.Trace(this, currentMethod, "Releasing db lock");
                                if (lockHeld)
                                {
                                    db.ReleaseLock(mode);
                                }
                                logger.Trace(this, currentMethod, "Db lock released");
                            }
                            catch (Exception e)
                            {
                                logger.Trace(this, currentMethod, "An error occurred while releasing db lock", e);
                            }

                            logger.Trace(this, currentMethod, "Disposing db connections");
                            dbConnections.Dispose();
                        }
                    }

                    // Disposed after the database work, which also disposes the folder holding
                    // files returned by BuildMappingPath.
                    tempFolder.Dispose();

                    logger.Trace(this, currentMethod, "Repo provider disposed");
                }
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Calls the protected overload with disposing true; there is no finalizer, so cleanup
            // happens only when Dispose is called.
            Dispose(true);
        }
    }
}
