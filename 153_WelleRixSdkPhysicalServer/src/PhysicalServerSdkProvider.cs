/*
 * Builds one provider per process that wires shared logging, cache, security, a RoeClient and a
 * socket client into the API facades it exposes. GetInstance creates it lazily with double-checked
 * locking, and the private constructor builds dependencies in order, hooks events and starts log
 * retention. A socket connect starts a heartbeat timer that calls
 * UpdateLastInfrastructureUpdate(false) on the protected component. A disconnect, or an
 * unauthorized report from RoeClient, disposes that timer, and the unauthorized path also
 * disconnects the socket and raises OnUnauthorised.
 */
using WelleRix.Sdk.Base.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Activity;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Retention;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.PhysicalServer;
using WelleRix.Sdk.PhysicalServer.Api;
using WelleRix.Sdk.PhysicalServer.Roe;
using WelleRix.Sdk.PhysicalServer.Socket;
using WelleRix.Sdk.PhysicalServer.Socket.Replies;
using WelleRix.Sdk.Provider.Data;
using WelleRix.Sdk.Provider.FileFolderManager;
using WelleRix.Sdk.Provider.Logging;
using WelleRix.Sdk.Provider.Retention;
using WelleRix.Sdk.Provider.Security;
using WelleRix.Contracts.Dto.Activity;
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace WelleRix.Sdk.PhysicalServer
{
    /// <summary>
    /// Both constructors are private, so GetInstance is the only way outside code obtains an
    /// instance.
    /// </summary>
    public sealed class PhysicalServerSdkProvider : IPhysicalServerSdkProvider
    {
        /// <summary>
        /// Raised only after the heartbeat timer is disposed and SocketClient.Disconnect has
        /// returned, on whatever thread RoeClient raised OnUnauthorized.
        /// </summary>
        public event Action OnUnauthorised;

        /// <summary>
        /// Guards only singleton creation in GetInstance.
        /// </summary>
        private static readonly object singletonSyncRoot = new object();
        /// <summary>
        /// Separate from singletonSyncRoot, so heartbeat handling never waits on instance creation.
        /// </summary>
        private static readonly object heartbeatSyncRoot = new object();

        /// <summary>
        /// Volatile so the unlocked null check in GetInstance reads a published reference rather
        /// than a stale cached one.
        /// </summary>
        private static volatile PhysicalServerSdkProvider instance = null;

        /// <summary>
        /// Null whenever no heartbeat is scheduled, and read or replaced only while
        /// heartbeatSyncRoot is held.
        /// </summary>
        private Timer heartbeatTimer;

        /// <summary>
        /// File version of the executing assembly, given to both RoeClient and SocketClient.
        /// </summary>
        private readonly string protocolVersion;

        private readonly IFileFolderManagerProvider fileFolderManagerProvider;
        private readonly ILogProvider logProvider;
        private readonly IPlatformRegions platformRegions;
        private readonly ILoggingRetentionProvider loggingRetentionProvider;

        private readonly ICommunicationSecurityProvider communicationSecurityProvider;
        private readonly ICryptographyProvider cryptographyProvider;
        private readonly ISecurityProvider securityProvider;

        private readonly ICacheProvider cacheProvider;

        private readonly RoeClient roeClient;
        private readonly IPhysicalServerDeltaProvider physicalServerDeltaProvider;
        private readonly IActivityProvider<List<ActivityContainer>> activityProvider;
        private readonly IProtected @protected;

        /// <summary>
        /// The same consumer type goes to the folder manager, the region lookup and RoeClient.
        /// </summary>
        private readonly ConsumerType consumerType = ConsumerType.LannotoPhysicalServerBackup;

        public IAccess Access { get; }

        public IAuthentication Authentication { get; }

        public IBilling Billing { get; }

        public IInfrastructure Infrastructure { get; }

        public ILicensing Licensing { get; }

        public IReporting Reporting { get; }

        public IPhysicalServerSocketClient SocketClient { get; }

        public ISocketReplies SocketReplies { get; }

        public IPhysicalServerSdkHelpers Helpers { get; }

        /// <summary>
        /// Leaves every readonly field and property unset; GetInstance uses the settings overload.
        /// </summary>
        private PhysicalServerSdkProvider() { }

        private PhysicalServerSdkProvider(ICmcSdkSettings cmcSdkSettings)
        {
            protocolVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            fileFolderManagerProvider = new FileFolderManagerProvider(cmcSdkSettings.WorkingFolder, consumerType);
            logProvider = new LogProvider(fileFolderManagerProvider.PhysicalServerLogFile);
            // Retention watches the same log file the logger writes, and the three numeric limits
            // are passed through unchanged.
            loggingRetentionProvider = new LoggingRetentionProvider(logProvider, fileFolderManagerProvider.PhysicalServerLogFile, 86400000, 50000000, 4);

            communicationSecurityProvider = new CommunicationSecurityProvider(cmcSdkSettings, logProvider);
            // Transport settings are applied before any client that talks to the network is
            // created below.
            communicationSecurityProvider.EnforceTls12();
            communicationSecurityProvider.EnforceRemoteCertificateValidation();

            cryptographyProvider = new CryptographyProvider();
            securityProvider = new SecurityProvider(true);

            cacheProvider = new CacheProvider(fileFolderManagerProvider, securityProvider, logProvider);

            platformRegions = new PlatformRegions(logProvider, cmcSdkSettings, consumerType);

            roeClient = new RoeClient(logProvider, cacheProvider, platformRegions, consumerType, cmcSdkSettings, protocolVersion);

            physicalServerDeltaProvider = new PhysicalServerDeltaProvider(logProvider, fileFolderManagerProvider, securityProvider);
            activityProvider = new ActivityProvider();

            // Needs roeClient, so it must follow it; Infrastructure and Heartbeat both use this
            // instance.
            @protected = new Protected(logProvider, cacheProvider, roeClient);

            // Initialisation order is key, for now.

            SocketClient = new SocketClient(
                logProvider,
                cacheProvider,
                cryptographyProvider,
                communicationSecurityProvider,
                activityProvider,
                cmcSdkSettings,
                roeClient,
                protocolVersion);
            // SocketClient is assigned first because Access below takes it as an argument;
            // swapping these would pass null.
            SocketReplies = new SocketReplies(logProvider, cacheProvider, roeClient);

            Access = new Access(logProvider, cacheProvider, platformRegions, physicalServerDeltaProvider, SocketClient, roeClient);
            Authentication = new Authentication(logProvider, cacheProvider, roeClient);
            Billing = new Billing(logProvider, cacheProvider, roeClient);
            Infrastructure = new Infrastructure(logProvider, cacheProvider, @protected, physicalServerDeltaProvider, roeClient);
            Licensing = new Licensing(logProvider, cacheProvider, roeClient);
            Reporting = new Reporting(logProvider, cacheProvider, fileFolderManagerProvider, roeClient);

            Helpers = new Helpers(logProvider, cacheProvider);

            // Event Handling

            roeClient.OnUnauthorized += RoeClient_OnUnauthorized;

            // Hooked after every property is assigned, so a connect or disconnect event cannot
            // reach a half-built instance.
            SocketClient.OnConnect += SocketClient_OnConnect;
            SocketClient.OnDisconnect += SocketClient_OnDisconnect;

            // Start-up

            loggingRetentionProvider.Start();
        }

        /// <summary>
        /// The timer is disposed before Disconnect, so if Disconnect raises OnDisconnect, that
        /// handler finds heartbeatTimer null and returns.
        /// </summary>
        private void RoeClient_OnUnauthorized()
        {
            lock (heartbeatSyncRoot)
            {
                heartbeatTimer?.Dispose();
                heartbeatTimer = null;
            }

            SocketClient.Disconnect();

            OnUnauthorised?.Invoke();
        }

        private void SocketClient_OnConnect()
        {
            lock (heartbeatSyncRoot)
            {
                // Repeated connects keep the existing timer instead of stacking more. For example,
                // after a connect the first tick comes 15 seconds later, then every 30 minutes.
                if (heartbeatTimer == null)
                {
                    heartbeatTimer = new Timer(Heartbeat, null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(30));
                }
            }
        }

        private void SocketClient_OnDisconnect()
        {
            lock (heartbeatSyncRoot)
            {
                // A disconnect with no heartbeat running does nothing.
                if (heartbeatTimer == null)
                    return;

                heartbeatTimer.Dispose();
                heartbeatTimer = null;
            }
        }

        /// <summary>
        /// Timer callbacks run on the thread pool. Holding the lock keeps two ticks from
        /// overlapping, and makes the connect, disconnect and unauthorized handlers wait for an
        /// update already in progress.
        /// </summary>
        private void Heartbeat(object state)
        {
            lock (heartbeatSyncRoot)
            {
                @protected.UpdateLastInfrastructureUpdate(false);
            }
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <param name="cmcSdkSettings">The CMC SDK settings.</param>
        public static PhysicalServerSdkProvider GetInstance(ICmcSdkSettings cmcSdkSettings)
        {
            // Once an instance exists, later calls return it and ignore their cmcSdkSettings
            // argument.
            if (instance == null)
            {
                lock (singletonSyncRoot)
                {
                    // Rechecked inside the lock because another thread may have created the
                    // instance between the first check and acquiring the lock.
                    if (instance == null)
                    {
                        instance = new PhysicalServerSdkProvider(cmcSdkSettings);
                    }
                }
            }

            return instance;
        }
    }
}
