/*
 * Keeps per-realm block-tracking state for the deduplication service and saves it to disk. A
 * shared JSON details file lists every realm with its rebuild state, checksum and untracking
 * count. Each realm's blocks live in a manager that is loaded on demand and held by a weak
 * reference, plus a strong reference while it waits to be saved. SetupDedupManager must run first:
 * it reads the details file under a lock file, marks suspect realms as needing a rebuild, and
 * starts the save and prune timers. Saves take the lock file before any realm lock and write the
 * details file through a _new/_old rename sequence.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.IO;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Contracts.OptionSupport;
using Lannoto.Store.Services.Server.Deduplication.Factories;
using Lannoto.Store.Services.Server.Terms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Lannoto.Store.Services.Server.Deduplication
{
    /// <summary>
    /// Manages the deduplication of the data associated with the service.
    /// </summary>
    internal sealed class DeduplicationManager : TermPurgeManager<DedupServiceTermData>
    {
        #region Fields
        /// <summary>
        /// Trace source for this manager; public entry points wrap their work in a
        /// ScopedTraceSource built from it.
        /// </summary>
        readonly ITraceSource ServiceTracer;

        /// <summary>
        /// Interval of the save timer. It is read once, when SetupDedupManager creates the timer,
        /// so changing it later does not affect a timer that already exists.
        /// </summary>
        public static TimeSpan SaveDataAfterMinutes = TimeSpan.FromMinutes(5);

        /// <summary>
        /// How long a realm may stay in ReBuilding without a call to UpdateLastRebuildEvent before
        /// MonitorRebuildingRealmsProgress puts it back to Required. With the 60-minute value, a
        /// rebuild last stamped 61 minutes ago is reset on the next save-timer pass.
        /// </summary>
        public static readonly TimeSpan RebuildProgressMinutesTimeout = TimeSpan.FromMinutes(60);
        
        /// <summary>
        /// File version of the tracked blocks details file
        /// </summary>
        private const uint TrackedBlocksDetailsFileVersion = 1;

        /// <summary>
        /// Supplies every path used here: the details file, its .old fallback, per-realm
        /// tracked-blocks files and failure markers. All of them are rooted at the service's dedup
        /// folder.
        /// </summary>
        private readonly DeduplicationProfilePathProvider pathProvider;

        /// <summary>
        /// Dictionary of realm Guids and WeakRefrences to a TrackecBlocksManagers
        /// </summary>
        private Dictionary<Guid, WeakReference<ITrackedBlocksManager>> realmsDictionary;

        /// <summary>
        /// Concurrent dictionary containing realm tracked blocks managers that are pending save
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ITrackedBlocksManager> realmsPendingSave;

        /// <summary>
        /// Serialises CreateOrGetTrackingHandler so that two callers for an unknown realm cannot
        /// both create and add details for it.
        /// </summary>
        private readonly object loadMutex = new object();

        /// <summary>
        /// Mutex for the tracked blocks details
        /// </summary>
        private readonly object trackedBlocksDetailsMutex = new object();

        /// <summary>
        /// Contains details for all tracked blocks of all Realms
        /// </summary>
        private TrackedBlocksDetails TrackedBlocksDetailsFile;

        /// <summary>
        /// Mutex for the realms dictionary
        /// </summary>
        private readonly object realmsDictionaryMutex = new object();

        /// <summary>
        /// The details file and its lock file. The lock path is the details path mapped with the
        /// .altlck suffix, and every read or write of the details file here holds a FileLocker on
        /// it.
        /// </summary>
        private readonly string trackedBlocksDetailsFilePath;
        private readonly string trackedBlocksDetailsLockFilePath;
        /// <summary>
        /// Save timer. Each tick checks rebuild timeouts, saves pending managers that have changes,
        /// and drops dead weak references.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Prune timer. It fires every PruneInterval from the service options and asks each loaded
        /// manager to prune itself.
        /// </summary>
        private Timer pruneTimer;
        /// <summary>
        /// Identifier of a registration with the inherited periodically helper; Close stops it only
        /// when it is non-zero and then resets it to zero.
        /// </summary>
        private long periodicActionId;
        /// <summary>
        /// Service options; they supply the prune interval and are passed to the base class and to
        /// every manager the factory creates.
        /// </summary>
        private IDedupServiceOptions serviceOptions;
        /// <summary>
        /// Set while TimerElapsedEvent is working, so an overlapping tick logs and skips instead of
        /// running a second pass.
        /// </summary>
        private bool timerRunning;
        /// <summary>
        /// Number of prune events in progress, changed only through Interlocked. Only the event
        /// that raises it from 0 to 1 does the pruning.
        /// </summary>
        private int pruneEventsRunning;
        #endregion


        #region Initialise Deduplication Manager

        /// <summary>
        /// Only builds paths and empty containers. Nothing is read from disk and no timer runs
        /// until SetupDedupManager is called.
        /// </summary>
        public DeduplicationManager(IServiceOperativeOptions operativeOptions, ITraceSource serviceTracer,
            TermManager<DedupServiceTermData> termManager, IPeriodically periodically,
            IDedupServiceOptions serviceOptions) : base(periodically, termManager, serviceOptions)
        {
            ServiceTracer = serviceTracer;
            this.serviceOptions = serviceOptions;
            pathProvider = new DeduplicationProfilePathProvider(operativeOptions.DedupServiceFolder);
            //Initialise the tracked blocks managers bag
            realmsPendingSave = new ConcurrentDictionary<Guid, ITrackedBlocksManager>();
            //Initialise the dictionary of realmManagers
            realmsDictionary = new Dictionary<Guid, WeakReference<ITrackedBlocksManager>>();

            trackedBlocksDetailsFilePath = pathProvider.GetTrackedBlocksDetailsPath();
            trackedBlocksDetailsLockFilePath = new SuffixPathMapper(".altlck").MapPath(trackedBlocksDetailsFilePath);
        }

        /// <summary>
        /// Empty details at the current file version, used when neither the details file nor its
        /// .old copy can be read.
        /// </summary>
        private TrackedBlocksDetails GetNewTrackedBlocksDetailsInstance() 
            => new TrackedBlocksDetails
            {
                Version = TrackedBlocksDetailsFileVersion,
                AllRealmDetails = new List<RealmTrackedBlocksDetails>()
            };

        /// <summary>
        /// Logs TrackedBlocksDetails
        /// </summary>
        private void LogTrackedBlockDetails()
        {
            using (ServiceTracer.Region("Loaded Tracked Blocks Details"))
                ServiceTracer.Info("Initialised Tracked Blocks Details:", TrackedBlocksDetailsFile);
        }

        /// <summary>
        /// Reads the tracked blocks details file.
        /// </summary>
        private void ReadTrackedBlocksDetailsFile()
        {
            // Tries the current details file first. Any failure, including a missing file, falls
            // through to the .old copy instead of stopping startup.
            try
            {        
                ServiceTracer.Info("Trying to load: " + trackedBlocksDetailsFilePath);
                TrackedBlocksDetailsFile = JsonSerializerHelper.DeserializeFromFile<TrackedBlocksDetails>(trackedBlocksDetailsFilePath);
                LogTrackedBlockDetails();
                ServiceTracer.Info("Using: " + trackedBlocksDetailsFilePath);
                return;
            }
            catch (Exception exception)
            {
                ServiceTracer.Warn("Failed to read tracked block details from " + trackedBlocksDetailsFilePath, exception);
                // may just not exist
            }

            // The .old copy may be behind the realms' tracked-blocks files. Once it is used, no
            // realm's blocks can be trusted, so every realm is marked Required below.
            var oldTrackedBlocksDetailsFilePath = pathProvider.GetOldTrackedBlocksDetailsPath();
            try
            {
                ServiceTracer.Info("Trying to load: " + oldTrackedBlocksDetailsFilePath);
                TrackedBlocksDetailsFile = JsonSerializerHelper.DeserializeFromFile<TrackedBlocksDetails>(oldTrackedBlocksDetailsFilePath);
                LogTrackedBlockDetails();
                using (ServiceTracer.Region("Setting all realms as rebuild required as these were loaded from .old file"))
                    SetRebuildRequiredAllRealms();

                ServiceTracer.Info("Using .old from path: " + oldTrackedBlocksDetailsFilePath);
                return;
            }
            catch (Exception each)
            {
                ServiceTracer.Warn("Failed to read tracked block details from " + oldTrackedBlocksDetailsFilePath, each);
                // may just not exist
            }
            // With no readable file the service starts with zero realms. Each realm is added again
            // by CreateRealmTrackedBlocksDetails the first time it is requested.
            ServiceTracer.Info("Unable to load tracked block details from files, using a new instance");
            TrackedBlocksDetailsFile = GetNewTrackedBlocksDetailsInstance();
        }

        /// <summary>
        /// Setup Tracked blocks detail files
        /// </summary>
        private void SetupRealmsTrackedBlocksDetails()
        {
            // The lock file is held for the whole read so another holder cannot be part way
            // through replacing the details file; Lock waits up to one minute.
            using (FileLocker locker = new FileLocker(trackedBlocksDetailsLockFilePath, true))
            {
                locker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(1));
                ReadTrackedBlocksDetailsFile();
            }
        }

        /// <summary>
        /// Deletes the failure markers after SetupRebuildStatus has acted on them, so the next
        /// start does not demote realms again for the same failure.
        /// </summary>
        private void RemoveFailedTrackedBlockDetailFiles()
        {
            ServiceTracer.Info("Removing failed tracked block details");

            IEnumerable<string> details_mappings = Directory.EnumerateFiles(pathProvider.GetTrackedBlocksDetailsFolderPath(),
                "*.details_mappings.altj");

            foreach (var path in details_mappings)
            {
                ServiceTracer.Info("Removing file " + path);
                File.Delete(path);
            }
            ServiceTracer.Info("Finished deleting failed tracked block detail files");
        }

        /// <summary>
        /// Sets up the Rebuild Status
        /// </summary>
        void SetupRebuildStatus()
        {
            ServiceTracer.Info("Checking Rebuild status for all realms");

            // The whole check runs under the details mutex, so no realm can be added and the
            // details cannot be saved while states are being adjusted.
            lock (trackedBlocksDetailsMutex)
            {
                //Check for failed save of realm tracked block details
                bool realmDetailsFailedToBeSaved = Directory.EnumerateFiles(pathProvider.GetTrackedBlocksDetailsFolderPath(),
                "*.details_mappings.altj").Any();


                // The marker check is a single flag for all realms. A failed details save in an
                // earlier run leaves no way to know which realm's checksum or state was lost, so
                // it applies to every realm.
                foreach (RealmTrackedBlocksDetails realmDetails in TrackedBlocksDetailsFile.AllRealmDetails)
                {
                    SetupRealmRebuildStatus(realmDetails, realmDetailsFailedToBeSaved);
                }

                // Markers are removed only after every realm has been checked, so an exception
                // inside the loop leaves them in place for the next start.
                if (realmDetailsFailedToBeSaved) RemoveFailedTrackedBlockDetailFiles();
            }

            ServiceTracer.Info("Checking Rebuild status for all realms complete");
        }

        /// <summary>
        /// Decides at startup whether a realm's stored state can be kept. Only NotRequired with no
        /// failure marker and an existing tracked-blocks file stays as it is, and Required is left
        /// alone. Every other state becomes Required through SetRebuildRequiredNoNotification,
        /// which changes only the stored state and resets no manager.
        /// </summary>
        void SetupRealmRebuildStatus(RealmTrackedBlocksDetails realmDetails, bool realmDetailsFailedToBeSaved)
        {
            switch (realmDetails.RebuildState)
            {
                case RebuildState.NotRequired:
                    //Check for realm is discrepancies in the files
                    if (realmDetailsFailedToBeSaved)
                    {
                        //We can neither trust the rebuild was completed properly
                        ServiceTracer.Info($"Rebuild for Realm {realmDetails.RealmId} :: Realm details failed to be saved");
                        SetRebuildRequiredNoNotification(realmDetails);
                        break;
                    }
                    // A NotRequired realm whose tracked-blocks file is gone has nothing to load,
                    // so it has to be rebuilt.
                    if (!File.Exists(pathProvider.GetRealmTrackedBlocksFilePath(realmDetails.RealmId)))
                    {
                        ServiceTracer.Info($"Rebuild for Realm {realmDetails.RealmId} :: Tracked blocks file missing");
                        SetRebuildRequiredNoNotification(realmDetails);
                        break;
                    }
                    break;
                case RebuildState.Required:
                    ServiceTracer.Info($"Realm {realmDetails.RealmId} already requires rebuild");
                    break;
                // A ReBuilding or Untracking state found at startup belongs to work that stopped
                // when the previous run ended, and that work cannot be resumed.
                case RebuildState.ReBuilding:
                case RebuildState.Untracking:
                    ServiceTracer.Info($"Rebuild for Realm {realmDetails.RealmId} :: Unfinished operation ({realmDetails.RebuildState})");
                    SetRebuildRequiredNoNotification(realmDetails);
                    break;
                default:
                    ServiceTracer.Info($"Rebuild for Realm {realmDetails.RealmId} :: Unexpected state ({realmDetails.RebuildState})");
                    SetRebuildRequiredNoNotification(realmDetails);
                    break;
            }
        }

        /// <summary>
        /// The startup order matters. The details must be read and the rebuild states corrected
        /// before the first save pass, and that first pass runs on this thread before the timer
        /// starts, so it cannot overlap a tick.
        /// </summary>
        public void SetupDedupManager()
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                //Setup the save trackers save timer
                timer = new Timer(SaveDataAfterMinutes.TotalMilliseconds) { Enabled = false };
                // Created disabled so no tick can fire before the details are loaded.
                // System.Timers.Timer repeats by default, so after Start it fires every
                // SaveDataAfterMinutes.
                timer.Elapsed += TimerElapsedEvent;

                //Setup Tracked Blocks Files and associations
                SetupRealmsTrackedBlocksDetails();

                //Setup the rebuild status of all realms	
                SetupRebuildStatus();

                // One save pass called directly, with null sender and args, before the periodic
                // ticks begin.
                TimerElapsedEvent(null, null);

                    //Start the timer when setup has finished
                    timer.Start();

                //Setup the prune timer
                pruneTimer = new(serviceOptions.PruneInterval.TotalMilliseconds);
                // Elapsed handlers run on thread-pool threads, which is why both handlers guard
                // against overlapping runs.
                pruneTimer.Elapsed += PruneTimerElapsedEvent;
                pruneTimer.Start();

                ServiceTracer.Info("Dedup Manager Setup complete");
            }
        }

        /// <summary>
        /// Called while loading the .old details copy; it forces every known realm to Required
        /// under the details mutex.
        /// </summary>
        private void SetRebuildRequiredAllRealms()
        {
            lock (trackedBlocksDetailsMutex)
            {
                foreach (var realmDetails in TrackedBlocksDetailsFile.AllRealmDetails) SetRebuildRequiredNoNotification(realmDetails);
            }
            ServiceTracer.Info("Rebuild Required set for all Realms");
        }
        #endregion

        #region Management
        /// <summary>
        /// Resets the given manager's in-memory tracking, then marks the realm Required. It is used
        /// when loading a realm reports that a rebuild is needed.
        /// </summary>
        internal void SetRebuildRequired(RealmTrackedBlocksDetails realmDetails, ITrackedBlocksManager trackedBlocksManager)
        {
            trackedBlocksManager.Reset();
            SetRebuildRequiredNoNotification(realmDetails);
        }

        /// <summary>
        /// Sets rebuild required in tracked blocks details file
        /// </summary>
        /// <param name="realmDetails">Realm tracked block details to setup</param>
        internal void SetRebuildRequiredNoNotification(RealmTrackedBlocksDetails realmDetails)
        {
            // Taking the realm lock here and again inside ChangeRealmDetailsRebuildState is
            // allowed because a C# lock can be re-entered by the thread that holds it.
            lock (realmDetails)
                ChangeRealmDetailsRebuildState(realmDetails, RebuildState.Required);
        }


        /// <summary>
        /// Changes the rebuild state of the realm tracked blocks details
        /// </summary>
        /// <param name="realmDetails">realm tracked blocks details</param>
        internal void ChangeRealmDetailsRebuildState(RealmTrackedBlocksDetails realmDetails, RebuildState newState, RebuildState? oldState = null)
        {
            // Compare-and-set on the realm's state. The change applies only if the new state
            // differs and, when oldState is given, the current state equals it; otherwise a
            // warning is logged and nothing changes. Example: RebuildCompleted asks for ReBuilding
            // to NotRequired, but if the monitor has already timed the rebuild out to Required,
            // the realm stays Required.
            lock (realmDetails)
            {
                if (newState != realmDetails.RebuildState && (oldState == null || realmDetails.RebuildState == oldState.Value))
                {
                    RebuildState prevState = realmDetails.RebuildState;
                    realmDetails.RebuildState = newState;
                    // Entering ReBuilding starts the clock that MonitorRebuildingRealmsProgress
                    // compares against RebuildProgressMinutesTimeout.
                    if (realmDetails.RebuildState == RebuildState.ReBuilding) realmDetails.LastRebuildEventTime = DateTime.UtcNow;
                    ServiceTracer.Info($"Realm {realmDetails.RealmId} State set to: {realmDetails.RebuildState} from: {prevState}");
                }
                else ServiceTracer.Warn($"Realm {realmDetails.RealmId} State CANNOT be set to: {newState} from: {realmDetails.RebuildState} oldState: {oldState?.ToString() ?? "N/A"}");
            }
        }


        /// <summary>
        /// Terminates a current rebuild of realms that have timed out
        /// </summary>
        private void MonitorRebuildingRealmsProgress()
        {
            using (ServiceTracer.Region("Monitor Realm Rebuilds"))
            {
                // The list is copied under the details mutex and walked afterwards. The mutex is
                // therefore not held while each realm lock is taken, and new realms can be added
                // meanwhile.
                List<RealmTrackedBlocksDetails> localTrackedBlocksDetails;

                lock (trackedBlocksDetailsMutex)
                    localTrackedBlocksDetails = new List<RealmTrackedBlocksDetails>(TrackedBlocksDetailsFile.AllRealmDetails);

                foreach (RealmTrackedBlocksDetails realmDetails in localTrackedBlocksDetails)
                {
                    ServiceTracer.Info($"Getting realm tracked block details lock: {realmDetails.RealmId}");
                    lock (realmDetails)
                    {
                        if (realmDetails.RebuildState == RebuildState.ReBuilding)
                        {
                            DateTime now = DateTime.UtcNow;
                            // Both the stamp and now are UTC. Example: a rebuild stamped at T and
                            // checked at T+61 minutes fails T+60 < T+61 and goes back to Required;
                            // checked at T+59 it is left alone.
                            if (realmDetails.LastRebuildEventTime + RebuildProgressMinutesTimeout < now)
                            {
                                ServiceTracer.Info($"Realm: {realmDetails.RealmId} rebuilding timeout: {realmDetails.LastRebuildEventTime} UTC: {now}");
                                ChangeRealmDetailsRebuildState(realmDetails, RebuildState.Required);
                            }
                        }
                    }
                }
            }
        }
        #region Rebuilding

        /// <summary>
        /// Should be called when a rebuild process has completed and should unlock the tracked block manager and files
        /// </summary>
        public void RebuildCompleted(Guid realmId)
        {
            // Moves the realm from ReBuilding to NotRequired only if it is still ReBuilding, then
            // saves the realm's manager and the details file. An unknown realm is only logged.
            using (new ScopedTraceSource(ServiceTracer))
            {
                RealmTrackedBlocksDetails realmDetails = GetRealmDetailsThreadSafe(realmId);
                Tracer.Info($"Getting realm tracked block details Lock: {realmId}");
                if (realmDetails != null)
                {
                    lock (realmDetails)
                    {
                        //State after Rebuild: NotRequired
                        ChangeRealmDetailsRebuildState(realmDetails, RebuildState.NotRequired, RebuildState.ReBuilding);
                        Tracer.Info($"Realm ID {realmId} Rebuild Completed");
                    }
                    // Called after the realm lock is released because SaveRealmData takes the lock
                    // file before the realm lock, the same order the timer's save pass uses.
                    SaveRealmData(realmDetails);
                }
                else
                {
                    Tracer.Warn($"Realm ID {realmId} Rebuild Completed could not be set. Realm not found.");
                }
            }
        }

        /// <summary>
        /// Should be called when a rebuild process has failed and should unlock the tracked block manager
        /// </summary>
        public void SetRebuildError(Guid realmId)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                // Throws KeyNotFoundException for an unknown realm. Required is set only if the
                // realm is still ReBuilding, and nothing is written here; the next save of the
                // details file stores it.
                RealmTrackedBlocksDetails realmDetails = GetRealmDetailsThreadSafe(realmId, true);
                Tracer.Info($"Getting Realm Tracked Blocks Details Lock: {realmId}");
                lock (realmDetails)
                {
                    //State after failed Rebuild: Required
                    ChangeRealmDetailsRebuildState(realmDetails, RebuildState.Required, RebuildState.ReBuilding);
                    Tracer.Info($"Set realm Id: {realmId} with Rebuild Error");
                }
            }
        }

        /// <summary>
        /// Keeps a long rebuild alive: refreshing LastRebuildEventTime restarts the timeout window
        /// that the monitor checks. Throws for an unknown realm.
        /// </summary>
        public void UpdateLastRebuildEvent(Guid realmId)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                RealmTrackedBlocksDetails realmDetails = GetRealmDetailsThreadSafe(realmId, true);

                lock (realmDetails)
                    realmDetails.LastRebuildEventTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns the state as it was before this call. When rebuilding is true and the realm is
        /// Required, the call also claims the rebuild by switching to ReBuilding and resets any
        /// loaded manager. Under the realm lock, the one caller that sees Required is the one that
        /// must rebuild; a later caller sees ReBuilding.
        /// </summary>
        public RebuildState GetRebuildRequiredStatus(Guid realmId, bool rebuilding)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                RealmTrackedBlocksDetails realmDetails = GetRealmDetailsThreadSafe(realmId, true);

                ITrackedBlocksManager trackedBlocksManager = null;
                // The manager is looked up under the dictionary mutex, and that mutex is released
                // before the realm lock is taken, so this method never holds both at once.
                lock (realmsDictionaryMutex)
                {
                    if (realmsDictionary.TryGetValue(realmId, out WeakReference<ITrackedBlocksManager> trackedBlocksManagerWeakRef))
                        if (trackedBlocksManagerWeakRef.TryGetTarget(out trackedBlocksManager))
                            trackedBlocksManager.UpdateLastAccessed();
                }

                lock (realmDetails)
                {
                    RebuildState rebuildState = realmDetails.RebuildState;

                    if (rebuilding && rebuildState == RebuildState.Required)
                    {
                        Tracer.Info($"Previous tracked blocks' state : {rebuildState}");
                        ChangeRealmDetailsRebuildState(realmDetails, RebuildState.ReBuilding);
                        Tracer.Info("Changed tracked blocks details to rebuilding");
                        if (trackedBlocksManager != null)
                        {
                            trackedBlocksManager.Reset();
                        }
                    }

                    return rebuildState;
                }
            }
        }
        /// <summary>
        /// Linear search for the first entry with the realm id. Callers must hold
        /// trackedBlocksDetailsMutex, as GetRealmDetailsThreadSafe does. Returns null when absent
        /// unless throwIfNotFound is set.
        /// </summary>
        private RealmTrackedBlocksDetails GetRealmTrackedBlockDetails(Guid realmId, bool throwIfNotFound = false)
        {
            var result = TrackedBlocksDetailsFile.AllRealmDetails.FirstOrDefault(rm => rm.RealmId.Equals(realmId));
            if (result is null && throwIfNotFound)
            {
                throw new KeyNotFoundException($"Unable to find realm tracked block details with realm id : {realmId}");
            }
            return result;
        }

        /// <summary>
        /// Gets <see cref="RealmTrackedBlocksDetails"/> in a thread safe access
        /// </summary>
        public RealmTrackedBlocksDetails GetRealmDetailsThreadSafe(Guid realmId, bool throwIfNotFound = false)
        {
            lock (trackedBlocksDetailsMutex)
            {
                return GetRealmTrackedBlockDetails(realmId, throwIfNotFound);
            }
        }

        /// <summary>
        /// We need to ensure that we are notified of any file removals of realm tracked blocks.
        /// At startup if ".details_mappings.altj" files exist, indicates that the realm's
        /// changes to track blocks were lost before they could be saved to disk. Implying that the
        /// realm tracked blocks files are corrupted. 
        /// </summary>
        private void EnsureFailedTrackedBlockDetailsFileExists()
        {
            // At most one marker is kept. A new empty file, named from the current UTC time by the
            // path provider, is written only when no file matching the pattern exists.
            DateTime now = DateTime.UtcNow;

            string existingPath = Directory.EnumerateFiles(pathProvider.GetTrackedBlocksDetailsFolderPath(),
                "*.details_mappings.altj").FirstOrDefault();
            if (existingPath == null)
            {
                string path = pathProvider.GetFailedTrackedBlockDetailsPath(now);
                ServiceTracer.Info("Saving Failed tracked block details file: " + path);
                File.WriteAllText(path, string.Empty);
                ServiceTracer.Info("Generated file to indicate failed to save tracked blocks details.");
            }
            else
            {
                ServiceTracer.Info("No need to save new failed tracked blocks file as one already exists: " + existingPath);
            }
        }

        /// <summary>
        /// Updates Realm Checksum state
        /// </summary>
        void UpdateRealmChecksum(Guid realmGuid, byte[] checksum)
        {
            // Throws KeyNotFoundException when the realm has no details entry.
            RealmTrackedBlocksDetails realmDescription = GetRealmDetailsThreadSafe(realmGuid, true);
            UpdateRealmChecksum(realmDescription, checksum);
        }

        /// <summary>
        /// Updates Realm Checksum state
        /// </summary>
        private void UpdateRealmChecksum(RealmTrackedBlocksDetails realmDetails, byte[] checksum)
        {
            // The checksum is replaced under the realm lock. The save paths store an empty array
            // here after a realm fails to save.
            lock (realmDetails)
            {
                realmDetails.TrackedBlocksChecksum = checksum;
            }
        }

        #region Load File

        /// <summary>
        /// Save all the data to disk, keeping locks per file.
        /// </summary>
        private void SaveAllRealmDetails(FileLocker locker)
        {
            // The caller must already hold the lock file through the given locker. On failure a
            // marker file is left, so the next startup sends every NotRequired realm to rebuild,
            // and the exception is rethrown.
            lock (trackedBlocksDetailsMutex)
            {
                Directory.CreateDirectory(pathProvider.GetTrackedBlocksDetailsFolderPath());

                try
                {
                    // The one-minute span is the deadline that SaveFile passes on to the rollback
                    // and locking steps.
                    SaveFile(TrackedBlocksDetailsFile, trackedBlocksDetailsFilePath, TimeSpan.FromMinutes(1), locker);
                    ServiceTracer.Info("Tracked Blocks Details File Saved", TrackedBlocksDetailsFile);

                    return;
                }
                catch (Exception exception)
                {
                    ServiceTracer.Info($"Error while saving Tracked Blocks Details File", exception);
                    EnsureFailedTrackedBlockDetailsFileExists();

                    throw;
                }
            }
        }

        /// <summary>
        /// Overload for callers that do not already hold the lock file. It takes the lock with a
        /// wait of up to ten minutes, then writes the details.
        /// </summary>
        private void SaveAllRealmDetails()
        {
            using (FileLocker locker = new FileLocker(trackedBlocksDetailsLockFilePath, true))
            {
                locker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(10));
                Directory.CreateDirectory(pathProvider.GetTrackedBlocksDetailsFolderPath());

                ServiceTracer.Info($"Saving All realm Details");
                SaveAllRealmDetails(locker);
            }
        }


        /// <summary>
        /// Creates a new manager and loads its blocks from disk under the realm lock, telling it
        /// whether the stored state is anything other than NotRequired. The loaded checksum is
        /// passed back only when no expected checksum was given, which is the new-realm case.
        /// </summary>
        private ITrackedBlocksManager TryLoadTrackedBlocksManager(RealmTrackedBlocksDetails realmDetails, out bool rebuildRequired, out byte[] newRealmChecksum, byte[] expectedChecksum = null)
        {
            newRealmChecksum = null;
            ITrackedBlocksManager trackedBlocksManager = TrackedBlocksManagerFactory.CreateTrackedBlocksManager(realmDetails.RealmId, pathProvider, serviceOptions);

            byte[] ckSum;
            lock (realmDetails)
            {
                (rebuildRequired, ckSum) = trackedBlocksManager.LoadTrackedBlocks(expectedChecksum, realmDetails.RebuildState != RebuildState.NotRequired);
            }

            if (expectedChecksum is null)
            {
                newRealmChecksum = ckSum;
            }
            ServiceTracer.Info($"Loaded the tracked blocks of realm {realmDetails.RealmId}");
            return trackedBlocksManager;
        }

        /// <summary>
        /// Initializes
        /// </summary>
        private ITrackedBlocksManager InitialiseTrackedBlocksManagerIfNeeded(RealmTrackedBlocksDetails realmDetails, out bool rebuildRequired, out byte[] newRealmChecksum, byte[] expectedChecksum = null)
        {
            // Three cases run under the dictionary mutex. A live weak reference is reused and
            // rebuildRequired stays false; a collected one is reloaded and retargeted; a missing
            // entry is loaded and added. Because the dictionary holds only weak references, a
            // manager nobody else holds can be collected and is then reloaded from disk on the
            // next call.
            ServiceTracer.Info("Db Checksum received  " +
                (expectedChecksum == null ? "<null>" : BitConverter.ToString(expectedChecksum)));

            rebuildRequired = false;
            newRealmChecksum = null;

            ITrackedBlocksManager trackedBlocksManager = null;

            lock (realmsDictionaryMutex)
            {
                try
                {
                    if (realmsDictionary.TryGetValue(realmDetails.RealmId, out WeakReference<ITrackedBlocksManager> trackedBlockManagerWeakReference))
                    {
                        if (trackedBlockManagerWeakReference.TryGetTarget(out trackedBlocksManager))
                        {
                            ServiceTracer.Info($"Used weak reference for tracked blocks manager for realm with id : {realmDetails.RealmId}");
                            trackedBlocksManager.UpdateLastAccessed();
                        }
                        else
                        {
                            ServiceTracer.Info($"Re-adding reference for tracked blocks manager with Realm id : {realmDetails.RealmId}");
                            trackedBlocksManager = TryLoadTrackedBlocksManager(realmDetails, out rebuildRequired, out newRealmChecksum, expectedChecksum);
                            // The existing weak reference is pointed at the new manager, so the
                            // dictionary entry is kept rather than replaced.
                            trackedBlockManagerWeakReference.SetTarget(trackedBlocksManager);
                        }
                    }
                    else
                    {
                        trackedBlocksManager = TryLoadTrackedBlocksManager(realmDetails, out rebuildRequired, out newRealmChecksum, expectedChecksum);
                        realmsDictionary.Add(realmDetails.RealmId, new WeakReference<ITrackedBlocksManager>(trackedBlocksManager));
                    }
                }
                catch (Exception exception)
                {
                    // Load failures are logged as fatal and rethrown. The dictionary is unchanged
                    // when the load itself throws, because the add or retarget comes after it.
                    ServiceTracer.Fatal($"Failed to initialise tracked blocks manager for realm {realmDetails.RealmId} ", exception);
                    throw;
                }
            }
            return trackedBlocksManager;
        }

        /// <summary>
        /// Adds a realm seen for the first time. New details start as NotRequired and the manager
        /// loads with no expected checksum. The details join the shared list and are written to
        /// disk only after loading succeeds.
        /// </summary>
        private ITrackedBlocksManager CreateRealmTrackedBlocksDetails(Guid realmId, out RealmTrackedBlocksDetails realmDetails, out bool rebuildRequired)
        {
            rebuildRequired = false;
            ServiceTracer.Info($"Adding new realm tracked blocks details: {realmId}");
            realmDetails = new RealmTrackedBlocksDetails
            {
                RealmId = realmId,
                RebuildState = RebuildState.NotRequired
            };
            ITrackedBlocksManager trackedBlocksManager;

            try
            {
                trackedBlocksManager = InitialiseTrackedBlocksManagerIfNeeded(realmDetails, out rebuildRequired, out byte[] newRealmChecksum);

                // A new realm that already needs a rebuild gets an empty checksum instead of the
                // loaded one; the caller then marks it Required.
                if (rebuildRequired)
                {
                    Tracer.Warn($"Rebuild is required for new realm {realmId}");
                    newRealmChecksum = Array.Empty<byte>();
                }

                realmDetails.TrackedBlocksChecksum = newRealmChecksum;

                lock (trackedBlocksDetailsMutex)
                {
                    // Added under the details mutex. The save that follows takes the lock file
                    // itself, waiting up to ten minutes.
                    TrackedBlocksDetailsFile.AllRealmDetails.Add(realmDetails);
                }

                SaveAllRealmDetails();
            }
            catch (InsufficientMemoryException exception)
            {
                ServiceTracer.Fatal($"Insufficient memory detected while initialising the tracked blocks for Realm {realmId}", exception);
                throw;
            }

            ServiceTracer.Info($"New realm tracked blocks details for realm: {realmId} added");
            ServiceTracer.Info($"Count of realm details: {TrackedBlocksDetailsFile.AllRealmDetails.Count}");
            return trackedBlocksManager;
        }

        /// <summary>
        /// Returns the realm's manager as its tracking handler, creating the details entry and
        /// loading the manager when needed. The load mutex is held throughout, so concurrent first
        /// requests for one realm create a single entry.
        /// </summary>
        public ITrackingHandler CreateOrGetTrackingHandler(Guid realmId)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                ITrackedBlocksManager trackedBlocksManager = null;

                ServiceTracer.Info($"Getting Realm Tracked Blocks Details for realm with id: {realmId}, Getting LoadLock");
                lock (loadMutex)
                {
                    ServiceTracer.Info($"Got Load Lock");
                    RealmTrackedBlocksDetails realmDetails = GetRealmDetailsThreadSafe(realmId);
                    ServiceTracer.Info($"Got Realm Tracked Blocks Details for realm: {realmDetails?.RealmId}");

                    bool rebuildRequired = false;
                    var reloadFailed = false;

                    // A realm just created has already been loaded by
                    // CreateRealmTrackedBlocksDetails. Only an existing realm is initialised
                    // below, with its stored checksum as the expected value.
                    var createdRealmDetails = realmDetails is null;

                    if (createdRealmDetails)
                    {
                        trackedBlocksManager = CreateRealmTrackedBlocksDetails(realmId, out realmDetails, out rebuildRequired);
                    }
                    ServiceTracer.Info($"Getting Realm Tracked Blocks Details Lock: {realmDetails?.RealmId}");
                    lock (realmDetails)
                    {
                        ServiceTracer.Info($"Processing Realm Tracked Blocks Details Initialisation: {realmDetails.RealmId}");
                        if (!createdRealmDetails)
                        {
                            ServiceTracer.Info("Initialising TrackedBlocks for existing realm tracked blocks details: " + realmId);
                            try
                            {
                                trackedBlocksManager = InitialiseTrackedBlocksManagerIfNeeded(realmDetails, out rebuildRequired, out byte[] newRealmChecksum, realmDetails.TrackedBlocksChecksum);
                            }
                            catch (InsufficientMemoryException exception)
                            {
                                // Running out of memory while reloading an existing realm is
                                // logged rather than thrown. The rebuild check is then skipped,
                                // and the method returns null if no manager was obtained.
                                reloadFailed = true;
                                ServiceTracer.Info($"Insufficient memory detected while reloading tracked blocks for Realm {realmId}", exception);
                            }

                            ServiceTracer.Info($"Tracked blocks for realm: {realmId} initialise finished");
                        }
                        if (!reloadFailed)
                        {
                            // Loading reported the stored tracked blocks as unusable, so the
                            // manager is reset and the realm is marked Required.
                            if (rebuildRequired)
                            {
                                ServiceTracer.Info($"Realm: {realmDetails.RealmId} requires rebuild after initialisation");
                                SetRebuildRequired(realmDetails, trackedBlocksManager);
                            }
                        }
                    }
                }   
                return trackedBlocksManager;
            }
        }

        /// <summary>
        /// Looks up an already loaded manager only and never loads from disk. Returns null when the
        /// realm has no entry or its manager was collected, unless throwIfNotFound is set.
        /// </summary>
        private ITrackedBlocksManager GetTrackedBlocksManager(Guid realmId, bool throwIfNotFound = false)
        {
            ITrackedBlocksManager trackedBlocksManager = null;

            lock (realmsDictionaryMutex)
                if (realmsDictionary.TryGetValue(realmId, out WeakReference<ITrackedBlocksManager> trackedBlocksManagerWeakRef))
                {
                    if (trackedBlocksManagerWeakRef.TryGetTarget(out trackedBlocksManager))
                    {
                        ServiceTracer.Info($"Used weak reference to obtain tracked blocks manager for realm with id : {realmId}");
                    }
                    else
                    {
                        ServiceTracer.Info($"The weak reference was freed : {realmId}");
                    }
                }
                else
                {
                    ServiceTracer.Info($"There is no reference to the tracked blocks manager with realm Guid : {realmId}, in the dictionary");
                }


            if (trackedBlocksManager is null && throwIfNotFound)
                throw new KeyNotFoundException(
                    $"Tracked Blocks Manager not found within dictionary for realm with id {realmId}");
            return trackedBlocksManager;
        }


        /// <summary>
        /// Keeps a strong reference so the manager stays alive until a save pass writes it. A
        /// second add for a realm already pending is ignored, and the first instance stays queued.
        /// </summary>
        public void AddTrackedBlocksManagerToPendingSave(Guid realmId, ITrackedBlocksManager trackedBlocksManager)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                ServiceTracer.Info($"Adding tracked blocks manager reference for realm id {realmId} in {nameof(realmsPendingSave)}");
                if (!realmsPendingSave.TryAdd(realmId, trackedBlocksManager))
                {
                    ServiceTracer.Info($"Tracked Blocks manager for Realm {realmId} was already in dictionary.");
                }
            }
        }

        /// <summary>
        /// Log currently loaded and clear
        /// </summary>
        private void LogCurrentlyLoadedTrackedBlocksManagersAndClear()
        {
            // Drops dictionary entries whose managers have been collected. Keys are gathered first
            // and removed in a second loop because removing from a Dictionary while enumerating it
            // throws.
            List<Guid> key_to_clear = new List<Guid>();
            using (ServiceTracer.Region($"Listing currently loaded Tracked Blocks Managers in Memory: {realmsDictionary.Count}"))
            {
                lock (realmsDictionaryMutex)
                {
                    foreach (KeyValuePair<Guid, WeakReference<ITrackedBlocksManager>> keyValuePair in realmsDictionary)
                    {
                        ServiceTracer.Info($"Tracked blocks manager for realm {keyValuePair.Key} in dictionary");
                        if (keyValuePair.Value.TryGetTarget(out _))
                        {
                            ServiceTracer.Info($"Tracked blocks manager for realm {keyValuePair.Key} is loaded");
                        }
                        else
                        {
                            ServiceTracer.Info($"Tracked blocks manager for realm not loaded");
                            key_to_clear.Add(keyValuePair.Key);
                        }
                    }

                    foreach (Guid key in key_to_clear)
                    {
                        if (realmsDictionary.Remove(key))
                            ServiceTracer.Info($"Removed tracked blocks manager for realm {key} from dictionary");
                        else
                        {
                            ServiceTracer.Warn($"Failed to remove tracked blocks manager for realm {key}");
                        }
                    }
                }
            }
        }
        #endregion

        #region Realm Enumeration
        /// <summary>
        /// Untracking can be nested. A count of active terms is kept, and only the first term
        /// switches NotRequired to Untracking and saves the details. The count goes up before
        /// SetUntracking checks the state, and that check throws DedupServiceException if the realm
        /// is not NotRequired.
        /// </summary>
        public void StartUntracking(Guid realmId)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                RealmTrackedBlocksDetails realmDetails = GetRealmDetailsThreadSafe(realmId, true);
                lock (realmDetails)
                {
                    realmDetails.UntrackingTermCount++;
                    Tracer.Debug($"Start untrack blocks for realm {realmId} (count={realmDetails.UntrackingTermCount})");
                    if (realmDetails.UntrackingTermCount == 1)
                        SetUntracking(realmDetails, true);
                }
            }
        }

        /// <summary>
        /// Lowers the untracking count. When it reaches zero, the realm's blocks are saved first
        /// and then the state returns to NotRequired. Throws for an unknown realm.
        /// </summary>
        public void StopUntracking(Guid realmId)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                RealmTrackedBlocksDetails realmDetails = GetRealmDetailsThreadSafe(realmId, true);
                bool lastTerm;

                lock (realmDetails)
                {
                    realmDetails.UntrackingTermCount--;
                    Tracer.Debug($"Stop untrack blocks for realm {realmId} (count={realmDetails.UntrackingTermCount})");
                    lastTerm = realmDetails.UntrackingTermCount == 0;
                }
                if (lastTerm)
                {
                    SaveRealmData(realmDetails);
                    lock (realmDetails)
                    {
                        // The count is read again because a StartUntracking may have run while the
                        // realm lock was released for the save. In that case the realm stays
                        // Untracking and the details are not saved here.
                        lastTerm = realmDetails.UntrackingTermCount == 0;
                        if (lastTerm)
                            SetUntracking(realmDetails, false, false);
                    }
                    // Saved after the realm lock is released, because the periodic save pass
                    // takes the file lock before the realm lock.
                    if (lastTerm)
                        SaveAllRealmDetails();
                }
            }
        }

        /// <summary>
        /// Moves only between NotRequired and Untracking. Any other current state throws
        /// DedupServiceException before anything changes.
        /// </summary>
        private void SetUntracking(RealmTrackedBlocksDetails realmDetails, bool untracking, bool save = true)
        {
            lock (realmDetails)
            {
                RebuildState? oldState = (untracking ? RebuildState.NotRequired : RebuildState.Untracking);
                RebuildState newState = (untracking ? RebuildState.Untracking : RebuildState.NotRequired);
                if (realmDetails.RebuildState != oldState)
                    throw new DedupServiceException("InvalidState");
                ChangeRealmDetailsRebuildState(realmDetails, newState, oldState);
            }
            // StartUntracking calls this while it still holds the realm lock, so the new state
            // reaches disk before another thread on this realm can act on it. StopUntracking
            // passes save as false and saves after it has released the realm lock.
            if (save)
                SaveAllRealmDetails();
        }

        #endregion


        /// <summary>
        /// Save a realm to disk
        /// </summary>
        /// <param name="realmDetails">Realm details</param>
        /// <returns>True if saved, false otherwise</returns>
        private bool SaveRealmData(RealmTrackedBlocksDetails realmDetails)
        {
            try
            {
                // After Close sets the dictionary to null there is nothing to save, and the method
                // falls through to return false.
                if (!(realmsDictionary is null))
                {
                    ServiceTracer.Info($"Saving Realm Data {realmDetails.RealmId}");
                    using FileLocker fileLocker = new FileLocker(trackedBlocksDetailsLockFilePath, true);
                    // Lock file first, realm lock second, the same order as the periodic save, so
                    // this path and the periodic save cannot each hold one lock while waiting for
                    // the other.
                    fileLocker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(1));
                    Directory.CreateDirectory(pathProvider.BasePath);

                    Exception exceptionToThrow = null;
                    try
                    {
                        ServiceTracer.Info($"Getting Realm Tracked Blocks Details Lock: {realmDetails.RealmId}");
                        lock (realmDetails)
                        {
                            // Only a manager that is still loaded is saved. With none, the realm's
                            // checksum stays as stored.
                            ITrackedBlocksManager trackedBlockManager = GetTrackedBlocksManager(realmDetails.RealmId);

                            if (!(trackedBlockManager is null))
                            {
                                byte[] newChecksum = trackedBlockManager.SaveToDisk();
                                UpdateRealmChecksum(realmDetails, newChecksum);
                                ServiceTracer.Info($"Realm Data {realmDetails.RealmId} saved");
                            }
                            else
                            {
                                ServiceTracer.Info($"Realm Data {realmDetails.RealmId} not found...skipping save realm data");
                            }
                        }

                    }
                    catch (Exception exception)
                    {
                        ServiceTracer.Error($"Error while Saving Realm {realmDetails.RealmId}", exception);
                        exceptionToThrow = exception;
                        // On a failed save the checksum is cleared to an empty array. The details
                        // file is still written below, so the cleared value reaches disk before
                        // the exception is rethrown.
                        UpdateRealmChecksum(realmDetails, new byte[0]);
                        ServiceTracer.Info($"Realm {realmDetails.RealmId} checksum invalidated");
                    }

                    //The realm details may have a different checksum value
                    ServiceTracer.Info($"Getting All tracked block details lock");
                    SaveAllRealmDetails(fileLocker);

                    if (!(exceptionToThrow is null)) throw exceptionToThrow;

                    ServiceTracer.Info($"Realm Data {realmDetails.RealmId} saved and realm details updated");
                    return true;
                }
                else ServiceTracer.Info("Dictionary is empty, nothing to save");
            }
            catch (Exception exception)
            {
                // Every failure ends here: it is logged as a warning and reported as false, never
                // thrown to the caller.
                ServiceTracer.Warn($"Failed to save serialized tracked blocks for {realmDetails.RealmId}", exception);
            }

            ServiceTracer.Info($"SaveRealmData for {realmDetails.RealmId} failed");
            return false;
        }

        /// <summary>
        /// Gets and removes from Realms pending save
        /// </summary>
        /// <param name="elementPendingSave">The element out</param>
        /// <returns>True if a realms was found and removed</returns>
        private bool GetAndRemoveFromRealmsPendingSave(out KeyValuePair<Guid, ITrackedBlocksManager> elementPendingSave, bool saveChangedOnly)
        {
            // Picks the first queued entry (with saveChangedOnly, the first whose manager reports
            // a pending save) and removes it. If another thread removed that key first, it picks
            // again. It returns false once no entry matches, which ends the caller's loop.
            bool elementNotRemoved;
            bool anyElementsRemoved = false;
            do
            {
                elementNotRemoved = false;

                elementPendingSave = realmsPendingSave.FirstOrDefault(kvp => !saveChangedOnly || kvp.Value.IsSavePending());

                // An empty queue or no matching entry yields the default pair, which has an empty
                // Guid and a null manager.
                if (!elementPendingSave.Equals(default(KeyValuePair<Guid, ITrackedBlocksManager>)))
                {
                    ServiceTracer.Info($"Save conditions for Realm id {elementPendingSave.Key}, satisfied.");
                    //Try to remove if present
                    if (realmsPendingSave.TryRemove(elementPendingSave.Key, out _))
                    {
                        ServiceTracer.Info($"Removed element with Realm id {elementPendingSave.Key}");
                        anyElementsRemoved = true;
                    }
                    else
                    {
                        ServiceTracer.Info($"Could not remove with Realm Id {elementPendingSave.Key}");
                        elementNotRemoved = true;
                    }
                }

            } while (elementNotRemoved);

            return anyElementsRemoved;
        }

        /// <summary>
        /// Drains the save queue while holding the lock file for the whole pass. Each realm is
        /// saved under its own lock and its new checksum recorded; a realm that fails gets an empty
        /// checksum and the pass continues. The details file is written once at the end. The timer
        /// passes true, and Close uses false so every queued manager is written.
        /// </summary>
        private void SaveTrackedBlocksManagersWaitingSave(bool saveChangedOnly = false)
        {
            using (ServiceTracer.Region("Saving All Realms Data"))
            {
                try
                {
                    //If there is anything to save
                    if (!(realmsPendingSave is null))
                    {
                        //Lock whilst saving data
                        using (FileLocker fileLocker = new FileLocker(trackedBlocksDetailsLockFilePath, true))
                        {
                            fileLocker.Lock(FileAccess.ReadWrite, FileShare.None, TimeSpan.FromMinutes(1));
                            Directory.CreateDirectory(pathProvider.BasePath);
                            ServiceTracer.Info(saveChangedOnly ? "Saving all changed realms" : "Saving all loaded realms");
                            while (GetAndRemoveFromRealmsPendingSave(out KeyValuePair<Guid, ITrackedBlocksManager> elementPendingSave, saveChangedOnly))
                            {
                                try
                                {
                                    ServiceTracer.Info($"Getting Realm Details: {elementPendingSave.Key}");
                                    RealmTrackedBlocksDetails realmDetails = GetRealmDetailsThreadSafe(elementPendingSave.Key, true);

                                    ServiceTracer.Info($"Getting Realm Tracked Block Details Lock: {elementPendingSave.Key}");
                                    lock (realmDetails)
                                    {
                                        //Check if realm saving already necesary
                                        if (!saveChangedOnly || elementPendingSave.Value.IsSavePending())
                                        {
                                            //Save the realm
                                            byte[] newChecksum = elementPendingSave.Value.SaveToDisk();
                                            UpdateRealmChecksum(realmDetails, newChecksum);
                                            ServiceTracer.Info($"Realm {realmDetails.RealmId} saved");
                                        }
                                        else
                                        {
                                            // The manager no longer reports pending changes, so it
                                            // is queued again rather than dropped, which keeps its
                                            // strong reference.
                                            ServiceTracer.Info($"Will Re-add tracked blocks manager for realm : {elementPendingSave.Key}");
                                            if (realmsPendingSave.TryAdd(elementPendingSave.Key, elementPendingSave.Value))
                                            {
                                                ServiceTracer.Info("Tracked blocks manager re-added successfully");
                                            }
                                            else
                                            {
                                                ServiceTracer.Info($"Realm with id :{elementPendingSave.Key} was already in dictionary");
                                            }
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    ServiceTracer.Error($"Error while Saving Realm {elementPendingSave.Key}", exception);
                                    //Reset the checksum to prevent corrupted deployment
                                    UpdateRealmChecksum(elementPendingSave.Key, Array.Empty<byte>());

                                    ServiceTracer.Info($"Realm {elementPendingSave.Key} checksum invalidated");
                                }
                            }

                            //The realm details may have a different checksum value
                            ServiceTracer.Info($"Getting All realm details lock");
                            // Written even when some realms failed, so any cleared checksums are
                            // stored. A failure here is caught below and logged.
                            SaveAllRealmDetails(fileLocker);
                            ServiceTracer.Info(saveChangedOnly ? "Saving all changed realms completed" : "Saving all loaded realms completed");
                        }
                    }
                }
                catch (Exception exception)
                {
                    ServiceTracer.Warn("Failed to save All tracked blocks", exception);
                }
            }
        }

        #endregion
        #endregion

        #region Timer Events

        /// <summary>
        /// Runs once from SetupDedupManager and then on each save-timer tick. Order: time out
        /// stalled rebuilds, save managers with pending changes, then drop collected dictionary
        /// entries.
        /// </summary>
        private void TimerElapsedEvent(Object sender, ElapsedEventArgs args)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                if (!timerRunning)
                {
                    try
                    {
                        timerRunning = true;
                        MonitorRebuildingRealmsProgress();

                        //Save all tracked blocks managers waiting for save
                        SaveTrackedBlocksManagersWaitingSave(saveChangedOnly: true);

                        LogCurrentlyLoadedTrackedBlocksManagersAndClear();
                    }
                    catch (Exception exception)
                    {
                        ServiceTracer.Warn("EXCEPTION OCCURED WHILE PROCESSING TIMER: ", exception);
                    }
                    finally
                    {
                        // Cleared in finally so a failing pass does not block later ticks.
                        timerRunning = false;
                    }
                }
                else ServiceTracer.Info("Timer is still running, skipping");
            }
        }

        private void PruneTimerElapsedEvent(object sender, ElapsedEventArgs args)
        {
            using (new ScopedTraceSource(ServiceTracer))
            {
                try
                {
                    // Every event increments and the finally always decrements, so the counter
                    // returns to zero. Example: A gets 1 and prunes; B overlaps, gets 2, skips and
                    // decrements to 1; when A finishes it decrements to 0.
                    if (Interlocked.Increment(ref pruneEventsRunning) == 1)
                    {
                        ServiceTracer.Info("Pruning tracked block managers");
                        PruneTrackedBlockManagers();
                    }
                    else ServiceTracer.Info("Prune timer elapsed event is still running, skipping");
                }
                catch (Exception exception)
                {
                    ServiceTracer.Warn("EXCEPTION OCCURED WHILE PROCESSING PRUNE TIMER: ", exception);
                }
                finally
                {
                    Interlocked.Decrement(ref pruneEventsRunning);
                }
            }
        }


        /// <summary>
        /// The dictionary mutex is held while each live manager prunes, so loading or looking up
        /// managers waits until pruning ends.
        /// </summary>
        private void PruneTrackedBlockManagers()
        {
            lock (realmsDictionaryMutex)
            {
                using (ServiceTracer.Region($"Listing currently loaded Tracked Blocks Managers in Memory: {realmsDictionary.Count}"))
                {
                    foreach (KeyValuePair<Guid, WeakReference<ITrackedBlocksManager>> keyValuePair in realmsDictionary)
                    {
                        ServiceTracer.Info($"Tracked blocks manager for realm {keyValuePair.Key} in dictionary");
                        if (keyValuePair.Value.TryGetTarget(out ITrackedBlocksManager trackedBlocksManager))
                        {
                            ServiceTracer.Info($"Pruning tracked blocks manager for realm {keyValuePair.Key}");
                            trackedBlocksManager.Prune();
                        }
                        else
                        {
                            ServiceTracer.Info($"Tracked blocks manager for realm not loaded");
                        }
                    }
                }
            }
        }
        #endregion

        #region Closure and Saving

        /// <summary>
        /// Handles a close request.
        /// </summary>
        public void Close()
        {
            // Stops both timers so no new tick starts, then writes every queued manager whether or
            // not it reports changes. Setting the dictionary to null afterwards makes later
            // SaveRealmData calls skip saving. Exceptions are logged, not thrown.
            using (new ScopedTraceSource(ServiceTracer))
            {
                try
                {
                    Tracer.Info("Closing Deduplication Manager");
                    ClosePruneTimer();

                    if (timer.Enabled) timer.Stop();
                    timer.Dispose();

                    if (periodicActionId != 0)
                    {
                        periodically.StopCalling(periodicActionId);
                        periodicActionId = 0;
                    }

                    SaveTrackedBlocksManagersWaitingSave();
                    realmsDictionary = null;

                    Tracer.Info("==============================");
                    Tracer.Info("Deduplication Manager Closed");
                    Tracer.Info("==============================");
                }
                catch (Exception exception)
                {
                    Tracer.Error("Exception while closing Dedup Manager", exception);
                }
            }
        }

        private void ClosePruneTimer()
        {
            try
            {
                Tracer.Info("Closing prune timer");
                // The prune timer is stopped, disposed and cleared only while enabled; the
                // null-conditional check makes a second close do nothing.
                if (pruneTimer?.Enabled == true)
                {
                    pruneTimer.Stop();
                    pruneTimer.Dispose();
                    pruneTimer = null;
                }
            }
            catch (Exception exception)
            {
                Tracer.Error("Error while closing prune timer", exception);
            }
        }

        #endregion Closure and Saving

        #region Overrides

        /// <summary>
        /// Performs the application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public override void Dispose()
        {
            // The base class is disposed first, then Close runs; an exception from Close is caught
            // and logged as a warning.
            base.Dispose();

            using (new ScopedTraceSource(ServiceTracer))
            {
                try
                {
                    Close();
                }
                catch (Exception exception)
                {
                    Tracer.Warn("Failed to Close", exception);
                }
            }
        }
        #endregion

        #region IO

        (string oldPath, string newPath) RollbackFile(string path, FileLocker locker, Deadline deadline)
        {
            // Repairs an interrupted SaveFile before the next write. A repair is needed when a
            // _new file exists, or when _old exists without the main file. Example: stopping after
            // the main file was renamed to _old but before _new was renamed into place leaves only
            // _old and _new; this deletes _new and moves _old back. Returns both derived paths.
            string directory = Path.GetDirectoryName(path);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
            string oldPath = Path.Combine(directory, $"{fileNameWithoutExtension}_old" + Path.GetExtension(path));
            string newPath = Path.Combine(directory, $"{fileNameWithoutExtension}_new" + Path.GetExtension(path));
            (string oldPath, string newPath) result = (oldPath, newPath);

            FileLocker exclusiveLocker = null;
            try
            {
                if (!File.Exists(newPath)
                    && (!File.Exists(oldPath) || File.Exists(path)))
                {
                    ServiceTracer.Info("Rollback not needed");
                    return result;
                }

                ServiceTracer.Info("Rolling back previous operation");
                // The condition is checked again after locking because another holder of the lock
                // file may have finished the rollback while this one waited.
                ObtainSingleWriterLock(locker, ref exclusiveLocker, deadline);

                if (!File.Exists(newPath)
                    && (!File.Exists(oldPath) || File.Exists(path)))
                {
                    ServiceTracer.Info("Rollback no longer needed");
                    return result;
                }

                if (File.Exists(newPath))
                {
                    ServiceTracer.Info("Deleting: " + newPath);
                    File.Delete(newPath);
                }

                if (File.Exists(oldPath)
                    && !File.Exists(path))
                {
                    ServiceTracer.Info("Restoring " + path + " from " + oldPath);
                    // When the main file is missing, the _old copy is the last complete file, so
                    // it becomes the main file again.
                    File.Move(oldPath, path);
                }
                return result;
            }
            finally
            {
                // Runs on every exit, early returns included: any exclusive lock is released and
                // ReLock is called on the caller's locker with the same deadline.
                exclusiveLocker?.Release();
                locker.ReLock(deadline);
            }
        }

        /// <summary>
        /// Takes a separate exclusive lock only when the caller's locker was last locked with
        /// sharing other than None or Read, releasing the caller's lock first. Every locker in this
        /// class locks with FileShare.None, so for these callers the existing lock is kept.
        /// </summary>
        private void ObtainSingleWriterLock(FileLocker locker, ref FileLocker exclusiveLocker, Deadline deadline)
        {
            if (exclusiveLocker is null
                && locker.LastLockParams.FileShare != FileShare.None
                && locker.LastLockParams.FileShare != FileShare.Read)
            {
                ServiceTracer.Info("Obtaining single-write lock: " + locker.LockFilePath);
                exclusiveLocker = new FileLocker(locker.LockFilePath, false);
                locker.Release();

                exclusiveLocker.LockExclusive(deadline);
            }
        }

        /// <summary>
        /// Write order: serialize to _new, delete _old, rename the main file to _old, then rename
        /// _new to the main file. Once a main file exists, the main file or _old holds a complete
        /// copy at every step, which is what RollbackFile relies on.
        /// </summary>
        private void SaveFile<T>(T serializableObject, string path, Deadline deadline, FileLocker locker)
        {
            var (oldPath, newPath) = RollbackFile(path, locker, deadline);

            // Write to new file...
            JsonSerializerHelper.SerializeToFile<T>(serializableObject, newPath);

            // Rename old...
            if (File.Exists(oldPath))
            {
                ServiceTracer.Info("Deleting: " + oldPath);
                File.Delete(oldPath);
            }
            if (File.Exists(path))
            {
                ServiceTracer.Info("Renaming '" + path + "' to '" + oldPath + "'");
                File.Move(path, oldPath);
            }

            // Rename new to current...
            ServiceTracer.Info("Renaming '" + newPath + "' to '" + path + "'");
            File.Move(newPath, path);
        }

        #endregion
    }
}
