/*
 * Creates and hands out Office365 SDK objects, one per platform region. OfficeSdkProvider builds a
 * full set of collaborators for one region: file storage, logging, security, cache, the region
 * list, a RoeClient, and the Office API wrappers. All of the API wrappers share that single
 * RoeClient, and its unauthorized event is raised again to subscribers.
 * RegionalTotalBackupSdkProvider is a process-wide singleton, created on the first GetInstance
 * call. Its ForRegion method checks a region id against the remote region list, then builds one
 * OfficeSdkProvider for that id and keeps it in a concurrent dictionary for later calls.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Office;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Office.Roe;
using WelleRix.Sdk.Provider.Data;
using WelleRix.Sdk.Provider.FileFolderManager;
using WelleRix.Sdk.Provider.Security;
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace WelleRix.Sdk.Office
{
    public class OfficeSdkProvider : IOfficeSdkProvider
    {
        private readonly ILogProvider logProvider;
        private readonly ISecurityProvider securityProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly IFileFolderManagerProvider fileFolderManagerProvider;
        private readonly ICommunicationSecurityProvider communicationSecurityProvider;
        private readonly RoeClient roeClient;

        public event Action OnUnauthorised;

        /// <summary>
        /// Keeps callers from building an instance without settings and a region id.
        /// </summary>
        private OfficeSdkProvider()
        {
        }

        /// <summary>
        /// The fixed consumer type is passed to the file manager, the region list and the
        /// RoeClient, so all of them work in Office365 mode.
        /// </summary>
        private ConsumerType ConsumerType => ConsumerType.Office365;
        public IPlatformRegions PlatformRegions { get; }
        public IMail Mail { get; }
        public ISharePoint SharePoint { get; }
        public IOneDrive OneDrive { get; }
        public ITeamwork Teamwork { get; }
        public IPlanner Planner { get; }
        public IOneNote OneNote { get; }
        public IInPlaceArchiveMailbox InPlaceArchiveMailbox { get; }
        /// <summary>
        /// Never set: the portal routes (OfficeApiCallIdentifier) have no Entra calls, so there is no client for it.
        /// </summary>
        public IEntra Entra { get; }

        /// <summary>
        /// Construction order matters. The log file path comes from the file manager, the cache
        /// needs the file manager, security and log, and the RoeClient needs the region list and
        /// the cache. Every API wrapper is then built on that one RoeClient.
        /// </summary>
        public OfficeSdkProvider(ICmcSdkSettings cmcSdkSettings, string regionId)
        {
            // File storage management
            fileFolderManagerProvider = new FileFolderManagerProvider(cmcSdkSettings.WorkingFolder, ConsumerType, regionId);
            logProvider = new Provider.Logging.LogProvider(fileFolderManagerProvider.OfficeLogFile);
            securityProvider = new SecurityProvider(true);

            // Local data handling
            cacheProvider = new CacheProvider(fileFolderManagerProvider, securityProvider, logProvider);

            // Api providers

            // Platform api
            PlatformRegions = new Base.Platform.PlatformRegions(logProvider, cmcSdkSettings, ConsumerType);

            // Roe
            roeClient = new RoeClient(logProvider, PlatformRegions, ConsumerType, cacheProvider, cmcSdkSettings, regionId, GetProtocolVersion());

            communicationSecurityProvider = new CommunicationSecurityProvider(cmcSdkSettings, logProvider);
            // Runs each time a region provider is constructed, before any API wrapper exists.
            communicationSecurityProvider.EnforceRemoteCertificateValidation();

            Mail = new Api.Mail(logProvider, roeClient);
            OneDrive = new Api.OneDrive(logProvider, roeClient);
            SharePoint = new Api.SharePoint(logProvider, roeClient);
            Teamwork = new Api.Teamwork(logProvider, roeClient);
            Planner = new Api.Planner(logProvider, roeClient);
            OneNote = new Api.OneNote(logProvider, roeClient);
            InPlaceArchiveMailbox = new Api.InPlaceArchiveMailbox(logProvider, roeClient);

            // Subscribed last, after all wrappers are in place, so that unauthorized responses
            // from any of them surface through OnUnauthorised.
            roeClient.OnUnauthorized += RoeClient_OnUnauthorized;
        }

        private string GetProtocolVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        private void RoeClient_OnUnauthorized()
        {
            // The null-conditional call lets the event fire with no subscribers attached.
            OnUnauthorised?.Invoke();
        }
    }

    public sealed class RegionalTotalBackupSdkProvider
    {
        /// <summary>
        /// Volatile so that the unlocked null check in GetInstance does not see a half-built
        /// instance.
        /// </summary>
        private static volatile RegionalTotalBackupSdkProvider instance;
        private readonly ICmcSdkSettings cmcSdkSettings;
        /// <summary>
        /// Keyed by region id; the only write in this code is TryAdd in ForRegion.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, OfficeSdkProvider>
            sdkInstances;
        private readonly IFileFolderManagerProvider fileFolderManagerProvider;
        private readonly ILogProvider logProvider;
        private readonly IPlatformRegions platformRegions;
        private static readonly object singletonSyncRoot = new object();

        /// <summary>
        /// Private by default, so the only way to get an instance is through GetInstance.
        /// </summary>
        RegionalTotalBackupSdkProvider()
        {
        }

        private RegionalTotalBackupSdkProvider(ICmcSdkSettings cmcSdkSettings)
        {
            this.cmcSdkSettings = cmcSdkSettings;
            sdkInstances =
                new System.Collections.Concurrent.ConcurrentDictionary<string, OfficeSdkProvider>();

            // A null region id gives a file manager not tied to any region; the singleton uses it
            // only to find its own log file.
            fileFolderManagerProvider =
                new FileFolderManagerProvider(cmcSdkSettings.WorkingFolder, ConsumerType.Office365, null);

            logProvider =
                new Provider.Logging.LogProvider(fileFolderManagerProvider.OfficeLogFile);
            platformRegions =
                new Base.Platform.PlatformRegions(logProvider, cmcSdkSettings, ConsumerType.Office365);
        }

        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists. The settings
        /// from the first call build the singleton, and settings passed on later calls are ignored.
        /// </summary>
        public static RegionalTotalBackupSdkProvider GetInstance(ICmcSdkSettings cmcSdkSettings)
        {
            if (instance == null)
            {
                lock (singletonSyncRoot)
                {
                    if (instance == null)
                    {
                        instance = new RegionalTotalBackupSdkProvider(cmcSdkSettings);
                    }
                }
            }
            return instance;
        }

        public OfficeSdkProvider ForRegion(string regionId)
        {
            try
            {
                // Used only as context in the error log calls below.
                var methodName = MethodBase.GetCurrentMethod()?.Name;

                // Empty and whitespace ids are rejected too, with an ArgumentNullException.
                if (string.IsNullOrWhiteSpace(regionId))
                {
                    throw new ArgumentNullException(nameof(regionId));
                }

                logProvider.Info($"Attempting to retrieve SDK for region {regionId}", nameof(ForRegion));

                // A cached provider is returned without any remote lookup; only a cache miss
                // reaches GetRegions.
                if (sdkInstances.TryGetValue(regionId, out var existingSdk))
                {
                    logProvider.Info($"Successfully retrieved SDK region {regionId} from cache", nameof(ForRegion));
                    return existingSdk;
                }

                var result = platformRegions.GetRegions();

                if (result.Outcome != Outcome.Successful)
                {
                    var ex = new Exception("Failed to retrieve regions remotely");
                    logProvider.Error(ex, methodName, nameof(ForRegion));
                    throw ex;
                }

                // The region must appear in the remote list, and its Id must match exactly using
                // ordinal string equality.
                if (!result.Data.Exists(x => x.Id == regionId))
                {
                    var ex = new Exception($"The region {regionId} does not exist");
                    logProvider.Error(ex, methodName, nameof(ForRegion));
                    throw ex;
                }

                var sdk = new OfficeSdkProvider(cmcSdkSettings, regionId);

                // TryAdd fails when another caller stored the same region between the lookup above
                // and this point. In that case the provider just built is not kept, and the stored
                // one is returned, so each region maps to a single shared provider.
                if (sdkInstances.TryAdd(regionId, sdk) == false)
                {
                    if (sdkInstances.TryGetValue(regionId, out var existingRegionSdk))
                    {
                        logProvider.Info($"Successfully retrieved existing SDK region {regionId} from cache", nameof(ForRegion));
                        return existingRegionSdk;
                    }
                    var ex = new Exception($"Failed to add the sdk instance for region {regionId} to the concurrent dictionary");
                    logProvider.Error(ex, methodName, nameof(ForRegion));
                    throw ex;
                }

                return sdk;
            }
            catch (Exception exception)
            {
                // Every failure is logged again here, including those already logged above, and is
                // rethrown with its original stack.
                logProvider.Error(exception, null, nameof(ForRegion));
                throw;
            }
        }
    }
}
