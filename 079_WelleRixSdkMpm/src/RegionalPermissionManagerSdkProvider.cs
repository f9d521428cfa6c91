/*
 * Keeps one process-wide registry of region-bound MpmSdkProvider instances. GetInstance creates
 * the registry on first use with double-checked locking. ForRegion returns the cached provider for
 * a region id when there is one. On a miss it checks the id against the remotely fetched region
 * list, then creates and caches a new provider. The registry's own logger and region service are
 * built without a region id, while each cached provider builds its own. Errors in ForRegion are
 * logged and rethrown rather than returned.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using WelleRix.Sdk.Base.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Provider.FileFolderManager;
using WelleRix.Sdk.Provider.Logging;
using WelleRix.Sdk.Provider.Security;

namespace WelleRix.Sdk.Mpm
{
    public sealed class RegionalPermissionManagerSdkProvider
    {
        /// <summary>
        /// Volatile so a thread reading outside the lock sees the instance only once it is fully
        /// assigned.
        /// </summary>
        private static volatile RegionalPermissionManagerSdkProvider instance;
        private static readonly object singletonSyncRoot = new object();
        private readonly ICmcSdkSettings cmcSdkSettings;
        /// <summary>
        /// Keyed by the region id exactly as passed to ForRegion; nothing in this class removes
        /// entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, MpmSdkProvider> sdkInstances;
        private readonly IFileFolderManagerProvider fileFolderManagerProvider;
        private readonly Contracts.Interfaces.Logging.ILogProvider logProvider;
        private readonly IPlatformRegions platformRegions;

        // Prevents default instantiation
        private RegionalPermissionManagerSdkProvider()
        {
        }

        /// <summary>
        /// Private constructor, called using the new singleton pattern that adds thread safety
        /// </summary>
        /// <param name="cmcSdkSettings"></param>
        private RegionalPermissionManagerSdkProvider(ICmcSdkSettings cmcSdkSettings)
        {
            this.cmcSdkSettings = cmcSdkSettings;
            sdkInstances = new ConcurrentDictionary<string, MpmSdkProvider>();
            // The null region id means the registry's log and folders are not tied to one region.
            fileFolderManagerProvider =
                new FileFolderManagerProvider(cmcSdkSettings.WorkingFolder,
                    WelleRix.Contracts.Dto.Enums.Common.ConsumerType.Mpm, null);
            logProvider = new LogProvider(fileFolderManagerProvider.MpmLogFile);
            platformRegions = new PlatformRegions(logProvider, cmcSdkSettings,
                WelleRix.Contracts.Dto.Enums.Common.ConsumerType.Mpm);
        }

        /// <summary>
        /// Provides access to the multi region sdk (this is a singleton)
        /// </summary>
        /// <param name="cmcSdkSettings"></param>
        /// <returns></returns>
        public static RegionalPermissionManagerSdkProvider GetInstance(ICmcSdkSettings cmcSdkSettings)
        {
            // Only the settings from the first call are used; later calls return the existing
            // instance and ignore their argument.
            if (instance == null)
                lock (singletonSyncRoot)
                {
                    // The second check inside the lock stops a thread that waited on the lock from
                    // creating a second instance.
                    if (instance == null) // double nested safety, necessary to ensure thread safety
                        instance = new RegionalPermissionManagerSdkProvider(cmcSdkSettings);
                }

            return instance;
        }

        /// <summary>
        /// Provides access to a region (each sdk is add to sdkInstances with the region id as a key)
        /// </summary>
        /// <param name="regionId"></param>
        /// <returns></returns>
        public MpmSdkProvider ForRegion(string regionId)
        {
            try
            {
                var methodFullName = MethodBase.GetCurrentMethod()?.Name;

                // Whitespace-only ids are rejected too, still as ArgumentNullException.
                if (string.IsNullOrWhiteSpace(regionId))
                    throw new ArgumentNullException(nameof(regionId));

                logProvider.Info($"Attempting to retrieve SDK for region {regionId}", nameof(ForRegion));

                // Search existing sdk instances first
                if (sdkInstances.TryGetValue(regionId, out var retval))
                {
                    logProvider.Info($"Successfully retrieved SDK region {regionId} from cache", nameof(ForRegion));
                    return retval;
                }

                var regionsResult = platformRegions.GetRegions();
                // A failed region lookup stops here, so no provider is created for an unverified
                // id.
                if (regionsResult.Outcome != Contracts.Enums.Results.Outcome.Successful)
                {
                    var ex = new Exception("Failed to retrieve regions remotely");
                    logProvider.Error(ex, methodFullName, nameof(ForRegion));
                    throw ex;
                }

                // The id must match a region Id exactly: "eu" does not match a region with Id
                // "EU".
                if (regionsResult.Data.Exists(x => x.Id == regionId) == false)
                {
                    var ex = new Exception($"The region {regionId} does not exist");
                    logProvider.Error(ex, methodFullName, nameof(ForRegion));
                    throw ex;
                }

                // Create a new sdk instance with the provided regionId
                var sdkProvider = new MpmSdkProvider(cmcSdkSettings, regionId);
                if (sdkInstances.TryAdd(regionId, sdkProvider))
                    return sdkProvider;

                // The thread that lost the TryAdd race returns the stored provider, so every
                // caller for a region gets the same instance.
                if (sdkInstances.TryGetValue(regionId, out var existingInstance))
                {
                    logProvider.Info($"Successfully retrieved existing SDK region {regionId} from cache",
                        nameof(ForRegion));

                    return existingInstance;
                }

                var addTryFailedEx =
                    new Exception($"Failed to add the sdk instance for region {regionId} to the concurrent dictionary");
                logProvider.Error(addTryFailedEx, methodFullName, nameof(ForRegion));

                throw addTryFailedEx;
            }
            catch (Exception ex)
            {
                // Logs again, including exceptions already logged above, then rethrows with the
                // original stack.
                logProvider.Error(ex, null, nameof(ForRegion));
                throw;
            }
        }
    }
}
