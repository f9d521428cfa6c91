/*
 * Builds one region-bound SDK instance and exposes its API objects. The constructor creates the
 * folder manager, logger, security, cache and region services in dependency order. It then creates
 * one RoeClient that all four API objects share, so they also share one lazily built base client.
 * An unauthorised signal from the RoeClient is re-raised as this class's OnUnauthorised event.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using WelleRix.Sdk.Base.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Api.Mpm;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Mpm.Api;
using WelleRix.Sdk.Mpm.Roe;
using WelleRix.Sdk.Provider.Data;
using WelleRix.Sdk.Provider.FileFolderManager;
using WelleRix.Sdk.Provider.Logging;
using WelleRix.Sdk.Provider.Security;

namespace WelleRix.Sdk.Mpm
{
    public class MpmSdkProvider : IMpmSdkProvider
    {
        private readonly Contracts.Interfaces.Logging.ILogProvider logProvider;
        private readonly ISecurityProvider securityProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly Contracts.Interfaces.Management.IFileFolderManagerProvider fileFolderManagerProvider;
        private readonly ICommunicationSecurityProvider communicationSecurityProvider;
        private readonly RoeClient roeClient;

        /// <summary>
        /// Private, so an instance cannot be created without settings and a region.
        /// </summary>
        private MpmSdkProvider()
        {
        }

        /// <summary>
        /// Always Mpm; the same value is handed to the folder manager, the region service and the
        /// RoeClient.
        /// </summary>
        private WelleRix.Contracts.Dto.Enums.Common.ConsumerType ConsumerType => WelleRix.Contracts.Dto.Enums.Common.ConsumerType.Mpm;

        public event Action OnUnauthorised;

        public IPlatformRegions PlatformRegions { get; }
        public INotification Notification { get; }
        public IReport Report { get; }
        public IBilling Billing { get; }

        public IMpm Mpm { get; }


        /// <summary>
        /// Creates an sdk instance bound to the given region
        /// </summary>
        /// <param name="cmcSdkSettings">The sdk settings</param>
        /// <param name="regionId">The region id to be used</param>
        public MpmSdkProvider(ICmcSdkSettings cmcSdkSettings, string regionId)
        {
            // Order matters: the logger needs the folder manager's log file, and the cache needs
            // the folder manager, security and logger. The RoeClient needs the regions and the
            // cache.
            fileFolderManagerProvider =
                new FileFolderManagerProvider(cmcSdkSettings.WorkingFolder, ConsumerType, regionId);
            logProvider = new LogProvider(fileFolderManagerProvider.MpmLogFile);
            securityProvider = new SecurityProvider(cmcSdkSettings.EnableMachineEncryption);
            cacheProvider = new CacheProvider(fileFolderManagerProvider, securityProvider, logProvider);
            PlatformRegions = new PlatformRegions(logProvider, cmcSdkSettings, ConsumerType);
            roeClient = new RoeClient(logProvider, ConsumerType, PlatformRegions, cacheProvider, cmcSdkSettings,
                regionId, GetProtocolVersion());
            communicationSecurityProvider = new CommunicationSecurityProvider(cmcSdkSettings, logProvider);
            // Called during construction, before any API object exists.
            communicationSecurityProvider.EnforceRemoteCertificateValidation();

            // All API objects receive the same RoeClient instance.
            Notification = new Notification(logProvider, roeClient);
            Report = new Report(logProvider, roeClient);
            Mpm = new Api.Mpm(logProvider, roeClient);
            Billing = new Billing(logProvider, roeClient);

            // Subscribed last, after every object has been built.
            roeClient.OnUnauthorized += RoeClient_OnUnauthorized;
        }

        private string GetProtocolVersion()
        {
            // The protocol version is the file version of the executing assembly, which is passed
            // into the RoeClient.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            return fileVersionInfo.FileVersion;
        }

        /// <summary>
        /// When unauthorised in our roe client is reached this is the new entry point
        /// </summary>
        private void RoeClient_OnUnauthorized()
        {
            // Null-conditional, so nothing happens when no handler is attached.
            OnUnauthorised?.Invoke();
        }
    }
}
