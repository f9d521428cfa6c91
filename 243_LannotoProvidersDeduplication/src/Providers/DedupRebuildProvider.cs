using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Providers
{
    /// <summary>
    /// Rebuilds the dedup index of each selected realm by replaying the latest-version blocks of
    /// every tracked lifetime database into a dedup service, skipping blocks on the verification
    /// blacklist.
    /// </summary>
    public class DedupRebuildProvider : IDisposable
    {
        private RepositoryProvider repo;
        private ILogProvider logger;
        private bool disposed;
        private string tempFolder;

        private Guid[] realms;
        private readonly DedupService dedupServer;
        private readonly string authenticationToken;
        private readonly string jobID;
        private IConfigurationProvider config;
        private readonly IDedupProvider dedupProvider;
        private readonly IDedupService dedupService;
        private readonly IDataVerificationProvider dataVerificationProvider;


        /// <summary>
        /// Use this constructor when a dedup service is created per realm from the given server,
        /// job ID and authentication token.
        /// </summary>
        public DedupRebuildProvider(HashSet<Guid> realms, RepositoryProvider repo, IDedupProvider dedupProvider,
            DedupService dedupServer, string authenticationToken, string jobID, IConfigurationProvider config,
            string tempFolder, IDataVerificationProvider dataVerificationProvider, ILogProvider logger,
            RepositoryProvider.BackupPartitionType backupPartitionType = RepositoryProvider.BackupPartitionType.All)
        {
            if (dedupProvider == null) throw new ArgumentNullException(nameof(dedupProvider));
            if (dedupServer == null) throw new ArgumentNullException(nameof(dedupServer));
            if (string.IsNullOrEmpty(authenticationToken)) throw new ArgumentNullException(nameof(authenticationToken));
            if (string.IsNullOrEmpty(jobID)) throw new ArgumentNullException(nameof(jobID));

            this.dataVerificationProvider = dataVerificationProvider;
            this.authenticationToken = authenticationToken;
            this.dedupServer = dedupServer;
            this.jobID = jobID;
            this.dedupProvider = dedupProvider;

            InternalConstructor(realms, repo, config, tempFolder, logger, backupPartitionType);
        }

        /// <summary>
        /// Use this constructor to pass in an existing dedup service. It is reused for its own
        /// realm and is never stopped by this class.
        /// </summary>
        public DedupRebuildProvider(HashSet<Guid> realms, RepositoryProvider repo, IDedupService dedupSvc, IConfigurationProvider config,
            string tempFolder,IDataVerificationProvider dataVerificationProvider, ILogProvider logger,
            RepositoryProvider.BackupPartitionType backupPartitionType = RepositoryProvider.BackupPartitionType.All)
        {
            dedupService = dedupSvc ?? throw new ArgumentNullException(nameof(dedupSvc));
            this.dataVerificationProvider = dataVerificationProvider;

            InternalConstructor(realms, repo, config, tempFolder, logger, backupPartitionType);
        }


        #region Constructor internal

        private void InternalConstructor(HashSet<Guid> realmsToRebuild, RepositoryProvider repoProvider,
            IConfigurationProvider cfgProvider, string tempFolderPath, ILogProvider logProvider,
            RepositoryProvider.BackupPartitionType backupPartitionType = RepositoryProvider.BackupPartitionType.All)
        {
            if (repoProvider == null) throw new ArgumentNullException(nameof(repoProvider));
            if (string.IsNullOrEmpty(tempFolderPath)) throw new ArgumentNullException(nameof(tempFolderPath));
            if (realmsToRebuild == null) throw new ArgumentNullException(nameof(realmsToRebuild));
            if (realmsToRebuild.Any(x => x == null)) throw new ArgumentNullException(nameof(realmsToRebuild), "At least one realm ID is null");
            if (cfgProvider == null) throw new ArgumentNullException(nameof(cfgProvider));

            logger = logProvider ?? new BlankLogProvider();
            config = cfgProvider;
            if (string.IsNullOrEmpty(dedupService?.DedupServiceId)) throw new InvalidOperationException("Dedup service ID is required");

            // Only realms that exist on this backup location for the service's dedup ID and were
            // also requested are kept. A requested realm missing here is dropped without error,
            // and an empty result makes PerformRebuild do nothing.
            realms = repoProvider.GetAllRealms(backupPartitionType, dedupService.DedupServiceId).Select(x => x.RealmId).Where(realmsToRebuild.Contains).ToArray();

            repo = repoProvider;

            tempFolder = tempFolderPath;

            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Realm IDs for rebuild job");
            foreach (var realmId in realmsToRebuild)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), realmId.ToString());
            }

            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Realm IDs for this backup location");
            foreach (var realmId in realms)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), realmId.ToString());
            }
        }

        #endregion


        /// <summary>
        /// Returns the supplied service when its realm matches. Otherwise a new service is created,
        /// and the caller owns it and must stop it.
        /// </summary>
        private IDedupService CreateDedupService(Guid realmId)
        {
            //Special case for the other constructor which takes a custom dedup service instead of creating the internally
            if (dedupService != null && dedupService.RealmID == realmId)
            {
                return dedupService;
            }

            var svc = dedupProvider.CreateDedupService(dedupServer, true, jobID, authenticationToken, realmId, config, logger);

            return svc;
        }

        /// <summary>
        /// Realms are rebuilt one at a time. A failure inside a realm is logged and the next realm
        /// still runs. Only an exception that escapes RebuildRealm reaches the catch, which marks
        /// this instance disposed and rethrows; later calls then throw ObjectDisposedException.
        /// </summary>
        public void PerformRebuild()
        {
            if (disposed) throw new ObjectDisposedException(GetType().FullName);

            try
            {
                foreach (var realm in realms)
                {
                    RebuildRealm(realm);
                }
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "an error occurred while performing retention", e);

                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Errors are logged and swallowed so that one bad realm does not abort the rest.
        /// RebuildCompleted is called only when every earlier step succeeded.
        /// </summary>
        private void RebuildRealm(Guid realmID)
        {
            IDedupService dedupSvc = null;

            try
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Rebuilding realm: " + realmID);
                var payloads = new List<Stores.RecordBased.VmIdPayload>();

                // The realm must be selected first, because the tracking file and
                // SelectedRealmPathProvider both refer to the selected realm.
                repo.SelectRealm(realmID, FileMode.Open);

                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Finding lifetime databases");
                // The tracking file is disposed before the dedup service starts, so it stays open
                // only while the lifetime databases are listed.
                var tracking = repo.LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read);
                try
                {
                    foreach (var record in tracking.UpdateAndReadAll())
                    {
                        if (record.Category == Categories.LifetimeDb) payloads.Add((Stores.RecordBased.VmIdPayload)record.Payload);
                    }
                }
                finally
                {
                    (tracking as IDisposable)?.Dispose();
                }

                logger.Trace(this, MethodInfo.GetCurrentMethod(), "found " + payloads.Count + " lifetime databases");

                BlockBlack[] blacklist;
                if (dataVerificationProvider != null)
                {
                    blacklist = dataVerificationProvider
                        .GetBlacklist(repo.SelectedRealmPathProvider.RealmBasePath).ToArray();

                    // Sorting is required because blocks are filtered with Array.BinarySearch,
                    // which needs ascending order under the same comparison BlockBlack uses.
                    Array.Sort(blacklist);

                    if (blacklist.Length == 0)
                    {
                        logger.Trace(this, MethodInfo.GetCurrentMethod(), "blacklist is empty");
                    }
                    else // Log the blacklist
                    {
                        var debugData = new StringBuilder(string.Format("logging blacklist. Entries: {0}", blacklist.Length));
                        foreach (var blackEntry in blacklist)
                        {
                            blackEntry.LogTo(debugData.Append('\n'));
                        }
                        logger.Trace(this, MethodInfo.GetCurrentMethod(), debugData.ToString());
                    }
                }
                else
                {
                    blacklist = new BlockBlack[0];
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "verification provider not supplied. blacklist is empty");
                }

                logger.Trace(this, MethodInfo.GetCurrentMethod(), "creating dedup service");
                dedupSvc = CreateDedupService(realmID);

                logger.Trace(this, MethodInfo.GetCurrentMethod(), "starting dedup service");
                dedupSvc.Start(realmID);

                // A lifetime database that fails only raises the failure count, and the rebuild
                // continues with the remaining databases.
                uint successes = 0, failures = 0;
                foreach (var lifetime in payloads)
                {
                    if (ProcessLifetimeFile(lifetime, dedupSvc, blacklist))
                    {
                        successes++;
                    }
                    else
                    {
                        failures++;
                    }
                }
                logger.Trace(this, MethodInfo.GetCurrentMethod(), $"rebuilt from {successes} lifetime databases ({failures} failed)");

                logger.Trace(this, MethodInfo.GetCurrentMethod(), "signaling dedup service that the rebuild for this realm is complete");
                dedupSvc.RebuildCompleted();
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "An error occurred while rebuilding realm " + realmID, e);
            }
            finally
            {
                // Only services made by CreateDedupService are stopped. When a service was
                // supplied through the constructor, nothing is stopped here.
                if (dedupSvc != null && dedupService == null) // Don't dispose service created from constructor
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "stopping dedup service");
                    dedupSvc.Stop();
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "dedup service stopped");
                }

                logger.Trace(this, MethodInfo.GetCurrentMethod(), "realm rebuild complete");
            }
        }

        /// <summary>
        /// Returns false instead of throwing, so the caller can count the failure and move on to
        /// the next lifetime database.
        /// </summary>
        private bool ProcessLifetimeFile(Stores.RecordBased.VmIdPayload lifetime, IDedupService svc, BlockBlack[] blacklist)
        {
            var lifetimePath = lifetime.GetFilePath(repo.SelectedRealmPathProvider, Categories.LifetimeDb);

            try
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "locking lifetime database at "+ lifetimePath);
                using (var locker = repo.CreateFileLocker(lifetimePath, repo.SelectedRealmPathProvider.FileLockerPathProvider))
               {
                // Waits at most one second for a shared-read lock. A timeout lands in the catch
                // and the method returns false.
                locker.LockAllowSharedRead(TimeSpan.FromSeconds(1), FileAccess.Read);

                // Every lifetime database is fetched to this same temp path and File.Create
                // overwrites it each time, so the databases must be processed one after another.
                var destination = Path.Combine(tempFolder, "lifetime");
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "fetching lifetime database to " + destination);
                using (var stream = File.Create(destination))
                {
                    repo.FetchTrackedLifetimeDatabase(lifetime.Entity, stream, locker, new Telemetry());
                }

                logger.Trace(this, MethodInfo.GetCurrentMethod(), "opening lifetime database");
                using (var lifetimeDb = new LifetimeDatabase(destination, logger))
                {
                    lifetimeDb.Open(FileMode.Open);
                    {
                        logger.Trace(this, MethodInfo.GetCurrentMethod(), "tracking blocks in dedup service");
                        // BinarySearch returns a negative value when no match is found, so only
                        // blocks absent from the blacklist are tracked.
                        foreach (var block in lifetimeDb.GetLatestversionBlocks().Where(x => Array.BinarySearch(blacklist, (BlockBlack)x) < 0)) // Ignore blacklisted blocks
                        {
                            // Each replayed block's sanity-check status is reset to New before it
                            // is handed to the service.
                            block.SanityCheckCount = BlockDedup.SanityCheckStatus.New;
                            svc.TrackBlock(block, true);
                        }
                    }
                }
               }
            }
            catch (Exception e)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to complete rebuild from lifetimedb at " + lifetimePath, e);
                return false;
            }

            logger.Trace(this, MethodInfo.GetCurrentMethod(), "rebuild from lifetime file complete");
            return true;
        }

        /// <summary>
        /// This only sets the flag that blocks further PerformRebuild calls; no resources are
        /// released.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
        }
    }
}
