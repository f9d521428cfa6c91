/*
 * Keeps SAS token access policies from lapsing, both for connected backup endpoints and for realms
 * with restores in progress, using one self-rearming timer. Start creates the store factory and
 * the timer. StartTimerBasedOnExpiry then sets the next interval from the earliest last-extended
 * time, taken from the config for connected endpoints and from the restoreRealms cache for
 * restores. When the timer fires, ExtendAccessPolicies extends the backup policies, then the
 * restore policies, and arms the timer again. The restore methods add, count and remove
 * restoreRealms entries under that dictionary's lock, and create or delete the realm's restore
 * tokens in the backup location's store. Start must run before any member that uses the timer or
 * providerFactory, because both are created there.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Factory;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    /// <summary>
    /// Process-wide singleton reached only through Instance, since the constructor is private; it
    /// owns the timer and the restore cache, and Dispose releases the timer.
    /// </summary>
    public class SasAccessPolicyProvider : IDisposable
    {
        #region Constant members
        /// <summary>
        /// Trace source for the static methods, which have no instance to pass as the trace
        /// context.
        /// </summary>
        private static readonly string caller = "SasAccessPolicyProvider";
        #endregion

        #region Static members
        /// <summary>
        /// Created lazily by Instance and never replaced afterwards.
        /// </summary>
        private static SasAccessPolicyProvider provider = null;
        private static readonly object instanceLock = new object();
        /// <summary>
        /// Every read takes instanceLock, so concurrent first calls still create exactly one
        /// instance.
        /// </summary>
        public static SasAccessPolicyProvider Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (provider == null)
                        provider = new SasAccessPolicyProvider();
                }
                return provider;
            }
        }

        #endregion

        #region Member variables

        /// <summary>
        /// One-shot timer: SetTimer sets AutoReset to false, so each arming fires Elapsed once, and
        /// the handler arms it again after every run.
        /// </summary>
        private Timer accessPolicyTimer;
        /// <summary>
        /// Restarted on every SetTimer, so that together with the timer's Interval it gives the
        /// time left before the next event.
        /// </summary>
        private readonly Stopwatch timeSinceTimerStarted = new Stopwatch();
        /// <summary>
        /// Makes an Elapsed call that arrives while a run is still in progress log and return
        /// instead of extending a second time.
        /// </summary>
        private bool timerAlreadyRunning;

        /// <summary>
        /// Static so that the static ExtendEndpointAccessPolicy can use it; it stays null until
        /// Start assigns it.
        /// </summary>
        private static Lannoto.WindowsAgent.Factory.Providers providerFactory;

        /// <summary>
        /// Keyed by realm id; each entry holds the restoring endpoint, the backup location id, a
        /// restore count and the time its restore policy was last extended. Every reader and writer
        /// locks the dictionary itself.
        /// </summary>
        public Dictionary<Guid, RealmRestoringEndpoint> restoreRealms = new Dictionary<Guid, RealmRestoringEndpoint>();

        #endregion

        #region Ctor

        private SasAccessPolicyProvider() { }

        #endregion

        #region Public methods

        /// <summary>
        /// Initialises the extend timer
        /// </summary>
        public void Start()
        {
            // Builds the store factory for the current profile; every later store lookup goes
            // through it.
            providerFactory = new Lannoto.WindowsAgent.Factory.Providers(Paths.CurrentProfileName);
            Tracer.Info($"Starting SAS token access policy timer", this);

            accessPolicyTimer = new Timer();
            // The handler is attached before the first SetTimer so that the first event cannot be
            // missed.
            accessPolicyTimer.Elapsed += ExtendAccessPolicies;
            // Passing false means a policy that is already close to expiry is extended after 2
            // minutes rather than almost at once.
            StartTimerBasedOnExpiry(false);
        }

        /// <summary>
        /// Re-plans the timer with connected set to true, so an imminent expiry is handled 1 ms
        /// later instead of after 2 minutes.
        /// </summary>
        public void RecalculateExtendTimer()
        {
            StartTimerBasedOnExpiry(true);
        }

        #endregion

        #region Timer Managment

        /// <summary>
        /// Re-arms the timer under the same lock that MoveExtendPolicyTimerIfNeeded holds. The
        /// monitor is re-entrant, so calling this from inside that lock works. The new interval
        /// takes the place of any pending one.
        /// </summary>
        private void SetTimer(TimeSpan interval)
        {
            lock (accessPolicyTimer)
            {
                Tracer.Info($"Starting timer with time interval {interval.FormatTimeSpanAsHumanReadable()}", this);
                accessPolicyTimer.AutoReset = false;
                accessPolicyTimer.Interval = interval.TotalMilliseconds;
                accessPolicyTimer.Start();
                // Restarted together with the timer, so that GetTimeUntilNextTimer counts from
                // this arming.
                timeSinceTimerStarted.Restart();
            }
        }

        /// <summary>
        /// Remaining time equals Interval minus the elapsed time since arming. With a 4-hour
        /// interval armed 1 hour ago the result is 3 hours. The result is negative once the
        /// interval has passed.
        /// </summary>
        private TimeSpan GetTimeUntilNextTimer()
        {
            return TimeSpan.FromMilliseconds(accessPolicyTimer.Interval) - timeSinceTimerStarted.Elapsed;
        }

        /// <summary>
        /// When the two values compare equal, the second argument is returned.
        /// </summary>
        public static T Max<T>(T first, T second)
        {
            return Comparer<T>.Default.Compare(first, second) > 0 ? first : second;
        }

        /// <summary>
        /// When the two values compare equal, the second argument is returned.
        /// </summary>
        public static T Min<T>(T first, T second)
        {
            return Comparer<T>.Default.Compare(first, second) < 0 ? first : second;
        }

        /// <summary>
        /// default(DateTime) stands for "nothing found". The smaller time is returned unless it is
        /// default, in which case the larger one is returned. For example, (default, 10:00) gives
        /// 10:00, (09:00, 10:00) gives 09:00, and (default, default) gives default.
        /// </summary>
        static DateTime FindSmallestNonMin(DateTime value1, DateTime value2)
        {
            DateTime min = SasAccessPolicyProvider.Min<DateTime>(value1, value2);
            if (min == default(DateTime))
                return SasAccessPolicyProvider.Max<DateTime>(value1, value2);

            return min;
        }

        /// <summary>
        /// Picks the next timer interval. With no candidate time the timer waits 4 hours. If the
        /// earliest policy already expires within 4 hours, it fires after 1 ms or 2 minutes.
        /// Otherwise it fires 2 minutes after that policy enters its 4-hour window.
        /// </summary>
        private void StartTimerBasedOnExpiry(bool connected)
        {
            try
            {
                ConfigProvider configProvider = ConfigProvider.GetInstance();

                List<ConnectedAgentBrief> connectedAgents = EndpointManagerService.ListConnectedEndpoints();
                IList<EndpointInfo> activeEndpoints = configProvider.ListExpiringEndpointSasPolicies(null);

                // The join keeps only endpoints that are both connected and listed by the config.
                // They are sorted by last extension, and DateTime.MaxValue, which marks an
                // endpoint that is not approved, is dropped. FirstOrDefault yields default when
                // nothing is left.
                DateTime earliestExtendableEndpointTime = (from connectedAgent in connectedAgents
                                                           join expiringAgent in activeEndpoints on connectedAgent.EndpointInfo.Id equals expiringAgent.Id
                                                           select expiringAgent)
                    .OrderBy(endpoint => endpoint.LastAccessPolicyExtended)
                    .Select(endpoint => endpoint.LastAccessPolicyExtended)
                    .Where(lastExtended => lastExtended != DateTime.MaxValue)
                    .FirstOrDefault();

                Tracer.Info($"Found first expiring access policy. Last extended time: {earliestExtendableEndpointTime}", this);

                DateTime earliestExtendableRealmTime = default(DateTime);
                // Locked because the restore methods add and remove entries concurrently. When the
                // cache is empty the realm time stays default.
                lock (restoreRealms)
                {
                    if (restoreRealms.Any())
                        earliestExtendableRealmTime = restoreRealms.ToList()
                            .OrderBy(endpoint => endpoint.Value.LastExtendedPolicytime)
                            .Select(endpoint => endpoint.Value.LastExtendedPolicytime)
                            .FirstOrDefault();
                }

                Tracer.Info($"Found first expiring restore policy. Last extended time: {earliestExtendableRealmTime}", this);

                DateTime earliestExtendableTime = FindSmallestNonMin(earliestExtendableEndpointTime, earliestExtendableRealmTime);
                Tracer.Info($"Found smallest expiring restore policy : {earliestExtendableTime}", this);

                // Both sources had no time, so the 4-hour default is used.
                if (default(DateTime) == earliestExtendableTime)
                {
                    // If nothing found default to 4 hours
                    SetTimer(TimeSpan.FromHours(4));
                }
                else
                {
                    // Otherwise calculate the timespan until the list expires
                    DateTime expireWithinTime = GetExpireWithinTime();
                    // A policy expires at its last-extended time L plus SasPolicyTime P. L < now +
                    // 4h − P is therefore the same as L + P < now + 4h, meaning the policy expires
                    // within the next 4 hours.
                    Tracer.Info($"Calculated expire within time as : {expireWithinTime}", this);

                    if (earliestExtendableTime < expireWithinTime)
                    {
                        // Connected callers want the extension to happen at once. The timer's own
                        // re-arm and Start wait 2 minutes instead.
                        TimeSpan interval = connected ? TimeSpan.FromMilliseconds(1) : TimeSpan.FromMinutes(2);

                        Tracer.Info("The access policy will expire soon, starting timer now", this);
                        // If it is going to expire in the next 4 hours then extend now
                        SetTimer(interval);
                    }
                    else
                    {
                        Tracer.Info("The access policy does not expire within the next 4 hours", this);
                        // Otherwise it will expire after the next 4 hours, so wait the next 4 hours
                        // At which point we need to extend the timer based on the next expiring policy.
                        SetTimer(earliestExtendableTime - expireWithinTime + TimeSpan.FromMinutes(2));
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure while reading the config or the connected list falls back to a
                // 4-hour interval, so the timer keeps running.
                Tracer.Warn("Failed to start timer based on expiry, will start timer in 4 hours", ex, this);
                SetTimer(TimeSpan.FromHours(4));
            }
        }

        #endregion

        #region Token management

        /// <summary>
        /// Cut-off for last-extended times: any policy extended at or before this moment expires
        /// within the next 4 hours.
        /// </summary>
        private static DateTime GetExpireWithinTime()
        {
            return DateTime.UtcNow + TimeSpan.FromHours(4) - Constants.SasPolicyTime;
        }

        /// <summary>
        /// Extends one endpoint's SAS tokens. It uses the endpoint's policy id, or the entity's
        /// default policy when the endpoint has none, and skips the endpoint when neither exists.
        /// The backup location comes from the policy. On success the config records the new
        /// extension time. Errors are logged here so that a caller looping over endpoints carries
        /// on.
        /// </summary>
        private static void ExtendEndpointAccessPolicy(EndpointInfo endpoint, ConfigProvider configProvider,
            Dictionary<string, IStore> cachedProviders = null)
        {
            try
            {
                if (cachedProviders == null) cachedProviders = new Dictionary<string, IStore>();

                Tracer.Info($"Extending policy for endpoint: {endpoint.Id}", caller);

                string policyId = endpoint.PolicyId;
                if (string.IsNullOrEmpty(endpoint.PolicyId))
                {
                    policyId = configProvider.GetDefaultPolicyId(endpoint.EntityId);
                }

                if (string.IsNullOrEmpty(policyId))
                {
                    Tracer.Info($"Did not find policy, skipping {endpoint.Id}", caller);
                    return;
                }

                EndpointPolicy policy = configProvider.GetPolicy(endpoint.EntityId, policyId);
                AzureBackupLocation backupLocation = EndpointManagerEngine.GetBackupLocation(policy.EntityId,
                    policy.BackupLocationId, true);
                WindowsAgentLocation azureLocation =
                    WindowsAgentLocation.CreateLocationFromConnString(backupLocation.ConnectionString, backupLocation.Id);

                IStore realmProvider;
                // Stores are cached by connection string, so endpoints sharing a backup location
                // reuse one initialised store within a single run.
                if (!cachedProviders.TryGetValue(backupLocation.ConnectionString, out realmProvider))
                {
                    realmProvider = providerFactory.GetSblStoreProvider(azureLocation, TraceContext.Current.Source);
                    realmProvider.Init(true, true);
                    cachedProviders.Add(backupLocation.ConnectionString, realmProvider);
                }

                EndPointMachineIdentifier entityIdentifer = new EndPointMachineIdentifier(endpoint.Id, endpoint.EntityId);
                // Taken before the extension call, so the recorded time is never later than the
                // real extension; expiry times derived from it err early rather than late.
                DateTime now = DateTime.UtcNow;

                bool extended = realmProvider.ExtendSasTokens(endpoint.RealmId, entityIdentifer, endpoint.RealmId.ToString(),
                    Constants.SasPolicyTime);
                if (extended)
                {
                    Tracer.Info($"Extended tokens successfully, updating config with policy time {now}", caller);
                    configProvider.UpdateEndpointAccessPolicyTime(endpoint.Id, now);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Failed to extend endpoint access policies for {endpoint.Id}", ex, caller);
            }
        }

        /// <summary>
        /// Extends every endpoint that is both connected and past the expiry cut-off, sharing one
        /// store cache across the whole run. Endpoints that are not connected are left alone.
        /// </summary>
        private static void ExtendBackupAccessPolicies()
        {
            try
            {
                DateTime expireWithinTime = GetExpireWithinTime();

                ConfigProvider configProvider = ConfigProvider.GetInstance();

                List<ConnectedAgentBrief> connectedAgents = EndpointManagerService.ListConnectedEndpoints();
                IList<EndpointInfo> activeEndpoints = configProvider.ListExpiringEndpointSasPolicies(expireWithinTime);

                var expiringConnectedEndpoints = from connectedAgent in connectedAgents
                                                 join expiringAgent in activeEndpoints on connectedAgent.EndpointInfo.Id equals expiringAgent.Id
                                                 select expiringAgent;

                Dictionary<string, IStore> cachedProviders = new Dictionary<string, IStore>();
                foreach (EndpointInfo endpoint in expiringConnectedEndpoints)
                {
                    ExtendEndpointAccessPolicy(endpoint, configProvider, cachedProviders);
                }

                Tracer.Info("Finished extending backup policies", null);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to extend endpoint access policies", ex, caller, null);
            }
        }

        /// <summary>
        /// Timer handler: extends backup policies, then restore policies, and then always re-arms
        /// from the fresh state, even after a failure.
        /// </summary>
        private void ExtendAccessPolicies(object sender, ElapsedEventArgs args)
        {
            if (!timerAlreadyRunning)
            {
                Tracer.Info("Handling extension of access policies", this);
                timerAlreadyRunning = true;
                try
                {
                    Tracer.Info("Extending backup access polices", caller);
                    ExtendBackupAccessPolicies();
                    Tracer.Info("Extending restore access polices", caller);
                    ExtendRestoreAccessPolicies();
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to extend endpoint access policies", ex, this);
                }

                timerAlreadyRunning = false;

                // Re-planned from the updated extension times, with false so a policy that is
                // still near expiry waits 2 minutes.
                StartTimerBasedOnExpiry(false);
            }
            else
            {
                Tracer.Info("Extend policy timer is already running, skipping", this);
            }
        }

        /// <summary>
        /// Creates and initialises a new store for the location on every call; unlike the extension
        /// paths, nothing is cached here.
        /// </summary>
        private IStore GetBackupLocationStore(AzureBackupLocation backupLocation)
        {
            WindowsAgentLocation location =
                WindowsAgentLocation.CreateLocationFromConnString(backupLocation.ConnectionString,
                    backupLocation.Id);

            var provider = providerFactory.GetSblStoreProvider(location, TraceContext.Current.Source);
            provider.Init(true, true);
            return provider;
        }

        /// <summary>
        /// Called for a single endpoint, and re-plans the timer only if that endpoint would reach
        /// its 4-hour window before the pending timer event.
        /// </summary>
        public void MoveExtendPolicyTimerIfNeeded(EndpointInfo endpointInfo)
        {
            DateTime lastExtended = ConfigProvider.GetInstance().GetLastAccessPolicyExtended(endpointInfo.Id);
            // MaxValue marks an endpoint that is not approved, which has no policy to track.
            if (DateTime.MaxValue == lastExtended)
            {
                Tracer.Info($"Endpoint {endpointInfo.Id} not approved, skipping check", this);
                return;
            }

            Tracer.Info($"Endpoint {endpointInfo.Id} last extended {lastExtended}", this);

            // Holding the timer lock keeps the remaining-time reading and any re-arm from
            // interleaving with SetTimer on another thread.
            lock (accessPolicyTimer)
            {
                TimeSpan timeUntilNextTimer = GetTimeUntilNextTimer();
                Tracer.Info($"Time until next timer event {timeUntilNextTimer.FormatTimeSpanAsHumanReadable()}", this);

                // Compares the moment 4 hours before expiry, lastExtended + SasPolicyTime − 4h,
                // with the next event time plus a 1-minute margin.
                bool willExpireBeforeNextTimer = lastExtended + Constants.SasPolicyTime - TimeSpan.FromHours(4) <
                                                 DateTime.UtcNow + timeUntilNextTimer + TimeSpan.FromMinutes(1);
                if (willExpireBeforeNextTimer)
                {
                    Tracer.Info($"Endpoint {endpointInfo.Id} will expire before next timer event", this);
                    // Re-planned as connected, so an endpoint already inside its window is
                    // extended after 1 ms.
                    StartTimerBasedOnExpiry(true);
                    return;
                }

                Tracer.Info("No need to move timer", this);
            }
        }

        /// <summary>
        /// Logs and rethrows, so the caller sees the failure. The retry in
        /// AddAccessPolicyForRestore relies on this to skip its second attempt when the delete
        /// fails.
        /// </summary>
        public void DeleteAccessTokens(IStore store, EndPointMachineIdentifier entityIdentifer,
            Guid realmId, string accessPolicyName)
        {
            Tracer.Info($"Deleting access policies for realm {realmId}", this);
            try
            {
                store.DeleteSasTokens(realmId, entityIdentifer, accessPolicyName);
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Failed to delete access policies for realm {realmId}", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Unlike DeleteAccessTokens, a failure here is only logged and never reaches the caller.
        /// </summary>
        public void DeleteEntityAccessTokens(IStore store, EndPointMachineIdentifier entityIdentifer,
            Guid realmId, string accessPolicyName)
        {
            Tracer.Info($"Deleting access policies for entity {entityIdentifer} in realm {realmId}", this);
            try
            {
                store.DeleteEntitySasTokens(realmId, entityIdentifer, accessPolicyName);
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Failed to delete access policies for realm entity {entityIdentifer} in {realmId}", ex, this);
            }
        }

        #endregion

        #region Restore methods

        /// <summary>
        /// All restores of a realm share one policy name, which is why the count in restoreRealms
        /// decides when the tokens are deleted.
        /// </summary>
        private static string GetRestoreAccessPolicyName(Guid realmId)
        {
            return $"{realmId}-restore";
        }

        /// <summary>
        /// Returns restore SAS tokens for a realm. A realm already in the cache must use the same
        /// backup location, or InvalidOperationException is thrown. In that case tokens are
        /// generated for the cached endpoint and the restore count goes up. Otherwise a new entry
        /// with count 1 is stored. A null store gives a null response and records nothing.
        /// </summary>
        public AzureSasLocationDetails AddAccessPolicyForRestore(Guid realmId, AzureBackupLocation backupLocation,
            string endpointEntityId, string endpointId)
        {
            AzureSasLocationDetails response;

            // The whole lookup, generation and insert happen under the lock, so two calls for the
            // same realm cannot both take the new-entry branch.
            lock (restoreRealms)
            {
                var restoreAccessPolicyName = GetRestoreAccessPolicyName(realmId);

                RealmRestoringEndpoint existingRealmRestorer;
                if (restoreRealms.TryGetValue(realmId, out existingRealmRestorer))
                {
                    if (backupLocation.Id != existingRealmRestorer.BackupLocationId)
                    {
                        Tracer.Error("Backup location ids do not match!", caller);
                        throw new InvalidOperationException("A realm cannot exist in multiple backup locations");
                    }

                    Tracer.Info("A restore is already taking place for the realm", caller);

                    var provider = GetBackupLocationStore(backupLocation);

                    DateTime utcNow = DateTime.UtcNow;
                    // Uses the endpoint stored for the realm, not the endpointId passed by this
                    // caller.
                    IDictionary<RealmResource, string> tokens = provider.GenerateSasTokens(realmId,existingRealmRestorer.Endpoint, restoreAccessPolicyName, Constants.SasPolicyTime,
                        false);

                    // Paired with the decrement in RestoreFinishedForRealm; the tokens are deleted
                    // when the count falls to zero.
                    existingRealmRestorer.NumRestores++;
                    Tracer.Info($"Incremented number of restores to {existingRealmRestorer.NumRestores}", this);

                    // Moves the realm's next extension later, because the tokens were just
                    // generated for a full SasPolicyTime.
                    existingRealmRestorer.LastExtendedPolicytime = utcNow;

                    response = new AzureSasLocationDetails(tokens);
                }
                else
                {
                    RealmRestoringEndpoint realmEndpoint = new RealmRestoringEndpoint()
                    {
                        Endpoint = new EndPointMachineIdentifier(endpointId,endpointEntityId),
                        NumRestores = 1,
                        BackupLocationId = backupLocation.Id
                    };

                    IStore provider = GetBackupLocationStore(backupLocation);
                    if (provider == null)
                    {
                        response = null;
                    }
                    else
                    {
                        DateTime utcNow = DateTime.UtcNow;

                        IDictionary<RealmResource, string> tokens;
                        try
                        {
                            tokens = provider.GenerateSasTokens(realmId, realmEndpoint.Endpoint, restoreAccessPolicyName,
                                Constants.SasPolicyTime, false);
                        }
                        catch (ArgumentException)
                        {
                            // An ArgumentException from generation leads to deleting the realm's
                            // restore tokens and trying once more. If the delete or the second
                            // attempt throws, the exception propagates and no entry is added.
                            DeleteAccessTokens(provider, realmEndpoint.Endpoint, realmId, restoreAccessPolicyName);
                            // Try one more time
                            tokens = provider.GenerateSasTokens(realmId, realmEndpoint.Endpoint, restoreAccessPolicyName,
                                Constants.SasPolicyTime, false);
                        }

                        realmEndpoint.RestoreAccessPolicyName = restoreAccessPolicyName;
                        realmEndpoint.LastExtendedPolicytime = utcNow;

                        // Added only after the tokens exist. Add cannot collide, because
                        // TryGetValue failed under this same lock.
                        restoreRealms.Add(realmId, realmEndpoint);
                        response = new AzureSasLocationDetails(tokens);
                    }

                }
            }

            return response;
        }

        /// <summary>
        /// Decrements the realm's restore count after checking that the caller's endpoint matches
        /// the cached one. At zero it deletes the restore tokens and removes the entry.
        /// </summary>
        public void RestoreFinishedForRealm(Guid realmId, string customerId, string endpointId)
        {
            Tracer.Info($"Handling restore finished for realm {realmId}", caller);

            // Constructor arguments are the endpoint id first, then the customer id.
            var endpoint = new EndPointMachineIdentifier(endpointId, customerId);

            lock (restoreRealms)
            {
                RealmRestoringEndpoint realmRestoreEndpoint;
                if (restoreRealms.TryGetValue(realmId, out realmRestoreEndpoint))
                {
                    if (!realmRestoreEndpoint.Endpoint.Equals(endpoint))
                    {
                        Tracer.Warn(
                            "Endpoint supplied " + endpoint + " does match " +
                            realmRestoreEndpoint.Endpoint, this);
                        throw new InvalidOperationException("Incorrect endpoint details provided");
                    }

                    realmRestoreEndpoint.NumRestores--;

                    if (realmRestoreEndpoint.NumRestores == 0)
                    {
                        Tracer.Info($"No restores left for endpoint {realmRestoreEndpoint.Endpoint}", this);
                        AzureBackupLocation backupLocation = EndpointManagerEngine.GetBackupLocation(customerId,
                            realmRestoreEndpoint.BackupLocationId, true);
                        // When the location is missing, the method returns before deleting tokens
                        // or removing the entry, so the entry stays with a count of 0.
                        if (backupLocation == null)
                        {
                            Tracer.Warn("Backup location not found, skipping", caller);
                            return;
                        }

                        IStore provider = GetBackupLocationStore(backupLocation);

                        Tracer.Info($"Deleting Access policy for realm {realmId}", this);
                        provider.DeleteSasTokens(realmId, realmRestoreEndpoint.Endpoint, GetRestoreAccessPolicyName(realmId));

                        // Removed only after DeleteSasTokens returns; if that call throws, the
                        // entry stays.
                        restoreRealms.Remove(realmId);
                        return;
                    }
                    else
                    {
                        Tracer.Info($"Number of restores remaining : {realmRestoreEndpoint.NumRestores}",
                            this);
                        return;
                    }
                }

                Tracer.Warn($"Did not find realm {realmId} in SAS token extender cache", this);
            }
        }

        /// <summary>
        /// True if any cached realm entry belongs to this customer and endpoint, whatever its
        /// restore count.
        /// </summary>
        public bool DoesEndpointHaveRestoreRunning(string customerId, string endpointId)
        {
            EndPointMachineIdentifier endpoint = new EndPointMachineIdentifier(endpointId, customerId);

            lock (restoreRealms)
            {
                return restoreRealms.Where(x => x.Value.Endpoint.Equals(endpoint)).Any();
            }
        }

        /// <summary>
        /// Ends every restore of one endpoint at once, whatever the restore counts, deleting each
        /// realm's restore tokens and its cache entry.
        /// </summary>
        public void AllRestoresFinishedForEndpoint(string customerId, string endpointId)
        {
            EndPointMachineIdentifier endpoint = new EndPointMachineIdentifier(endpointId, customerId);

            Tracer.Info("Handling restore finished for endpoint with customer: " + endpoint, this);
            lock (restoreRealms)
            {
                if (restoreRealms.Any())
                {
                    // Iterates a copy, because removing from the dictionary while enumerating it
                    // directly would make the enumerator throw.
                    foreach (KeyValuePair<Guid, RealmRestoringEndpoint> keyValuePair in restoreRealms.ToList())
                    {
                        if (endpoint.Equals(keyValuePair.Value.Endpoint))
                        {
                            Tracer.Info($"Found restore in realm {keyValuePair.Key}", this);

                            AzureBackupLocation backupLocation = EndpointManagerEngine.GetBackupLocation(customerId,
                                keyValuePair.Value.BackupLocationId, true);
                            if (backupLocation == null)
                            {
                                Tracer.Warn("Backup location not found, skipping", caller);
                                // An entry whose location is missing is kept, and the loop moves
                                // on to the next realm.
                                continue;
                            }

                            IStore provider = GetBackupLocationStore(backupLocation);

                            Tracer.Info($"Deleting Access policy for realm: {keyValuePair.Key}", this);
                            provider.DeleteSasTokens(keyValuePair.Key, endpoint, GetRestoreAccessPolicyName(keyValuePair.Key));

                            restoreRealms.Remove(keyValuePair.Key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extends one realm's restore tokens, reusing a store from cachedProviders when one exists
        /// for the same connection string. On success it moves the entry's last-extended time.
        /// There is no catch here, so an exception ends the loop in ExtendRestoreAccessPolicies.
        /// </summary>
        private void ExtendRestoreAccessPolicy(Guid realmId, RealmRestoringEndpoint realmEndpoint, Dictionary<string, IStore> cachedProviders=null)
        {
            if (cachedProviders == null) cachedProviders = new Dictionary<string, IStore>();

            Tracer.Info($"Extending policy for realm: {realmId}", caller);

            AzureBackupLocation backupLocation = EndpointManagerEngine.GetBackupLocation(realmEndpoint.Endpoint.CustomerId, realmEndpoint.BackupLocationId, true);
            if (backupLocation == null)
            {
                Tracer.Warn("Backup location not found with id " + realmEndpoint.BackupLocationId + ", skipping", caller);
                return;
            }
            WindowsAgentLocation azureLocation = WindowsAgentLocation.CreateLocationFromConnString(backupLocation.ConnectionString, backupLocation.Id);

            IStore realmProvider;
            if (!cachedProviders.TryGetValue(backupLocation.ConnectionString, out realmProvider))
            {
                realmProvider = providerFactory.GetSblStoreProvider(azureLocation, TraceContext.Current.Source);
                realmProvider.Init(true, true);
                cachedProviders.Add(backupLocation.ConnectionString, realmProvider);
            }
            
            DateTime now = DateTime.UtcNow;
            bool extended = realmProvider.ExtendSasTokens(realmId, realmEndpoint.Endpoint, GetRestoreAccessPolicyName(realmId), Constants.SasPolicyTime);
            if (extended)
            {
                Tracer.Info($"Extended tokens successfully, updating config with policy time {now}", caller);
                // Locked because StartTimerBasedOnExpiry reads LastExtendedPolicytime under the
                // same lock.
                lock (restoreRealms)
                {
                    realmEndpoint.LastExtendedPolicytime = now;
                }
            }
        }

        /// <summary>
        /// Extends every cached realm whose restore policy was last extended at or before the
        /// expiry cut-off.
        /// </summary>
        private void ExtendRestoreAccessPolicies()
        {
            try
            {
                DateTime expireWithinTime = GetExpireWithinTime();

                List<KeyValuePair<Guid, RealmRestoringEndpoint>> realms;
                lock (restoreRealms)
                {
                    // Takes a snapshot under the lock, so the slow store calls below run without
                    // blocking the restore methods.
                    realms = restoreRealms.ToList();
                }

                if (realms.Any())
                {
                    Dictionary<string, IStore> cachedProviders = new Dictionary<string, IStore>();

                    foreach (var realm in realms)
                    {
                        // Uses the same cut-off test as the endpoint path: a realm extended at or
                        // before expireWithinTime expires within 4 hours.
                        if (realm.Value.LastExtendedPolicytime <= expireWithinTime)
                        {
                            Tracer.Info($"Extending policy for realm {realm.Key}", this);
                            ExtendRestoreAccessPolicy(realm.Key, realm.Value, cachedProviders);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to extend restore access policies", ex, this);
            }
          
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Releases only the timer; the null-conditional call allows Dispose before Start has run.
        /// </summary>
        public void Dispose()
        {
            accessPolicyTimer?.Dispose();
        }

        #endregion
    }
}
