/*
 * Builds, once per process, the object graph an endpoint client uses: file and log handling,
 * transport security settings, cache, region lookup, one request client shared by every API
 * facade, and a socket client. GetInstance is the only way in. It runs the constructor on the
 * first call and returns the same instance after that. The socket's connect and disconnect events
 * start and stop a heartbeat timer. One lock guards that timer, and the timer callback takes the
 * same lock. An unauthorised reply from the request client stops the timer and the socket before
 * the public OnUnauthorised event fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using WelleRix.Contracts.Dto.Activity.Endpoint;

using WelleRix.Sdk.Base.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Activity;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Retention;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Endpoint;
using WelleRix.Sdk.Endpoint.Api;
using WelleRix.Sdk.Endpoint.Roe;
using WelleRix.Sdk.Endpoint.Socket;
using WelleRix.Sdk.Endpoint.Socket.Replies;
using WelleRix.Sdk.Provider.Data;
using WelleRix.Sdk.Provider.FileFolderManager;
using WelleRix.Sdk.Provider.Logging;
using WelleRix.Sdk.Provider.Retention;
using WelleRix.Sdk.Provider.Security;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Endpoint {

    public sealed class EndpointSdkProvider : IEndpointSdkProvider {

        /// <summary>
        /// Volatile so that the unlocked null check in GetInstance sees a fully published instance
        /// written by another thread.
        /// </summary>
        private static volatile EndpointSdkProvider instance;
        private static readonly object singletonSyncRoot = new object();
        /// <summary>
        /// Taken by the connect, disconnect, unauthorised and heartbeat paths, so timer creation,
        /// disposal and the heartbeat body run one at a time.
        /// </summary>
        private static readonly object heartbeatSyncRoot = new object();
        /// <summary>
        /// Null whenever no heartbeat is scheduled, and set only between a socket connect and the
        /// next disconnect or unauthorised event.
        /// </summary>
        private Timer heartbeatTimer;

        private readonly string protocolVersion;
        /// <summary>
        /// Fixed consumer type passed to the folder manager, the region lookup and the request
        /// client.
        /// </summary>
        private readonly ConsumerType consumerType = ConsumerType.LannotoEndpointBackup;

        private readonly IFileFolderManagerProvider fileFolderManagerProvider;
        private readonly ILogProvider logProvider;
        private readonly ILoggingRetentionProvider loggingRetentionProvider;
        private readonly ICommunicationSecurityProvider communicationSecurityProvider;
        private readonly ICryptographyProvider cryptographyProvider;
        private readonly ISecurityProvider securityProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly IPlatformRegions platformRegions;
        private readonly IEndpointDeltaProvider endpointDeltaProvider;
        private readonly IActivityProvider<List<EndpointActivity>> activityProvider;

        private readonly RoeClient roeClient;
        private readonly IProtected @protected;

        public event Action OnUnauthorised;
        public IAccess Access { get; }
        public IAuthentication Authentication { get; }
        public IBilling Billing { get; }
        public IInfrastructure Infrastructure { get; }
        public ILicensing Licensing { get; }
        public IReporting Reporting { get; }
        public IEndpointSocketClient SocketClient { get; }
        public ISocketReplies SocketReplies { get; }
        public IEndpointSdkHelpers Helpers { get; }

        private EndpointSdkProvider() {
        }

        private EndpointSdkProvider(ICmcSdkSettings cmcSdkSettings) {
            // Taken from the file version of this assembly and passed to the request and socket
            // clients as the protocol version.
            protocolVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            // Created first because the log file path comes from it, and the logger goes into most
            // of the objects built after it.
            fileFolderManagerProvider = new FileFolderManagerProvider(cmcSdkSettings.WorkingFolder, consumerType);
            logProvider = new LogProvider(fileFolderManagerProvider.EndpointLogFile);
            // Retention is set up here but started only at the end of the constructor, after every
            // other member exists.
            loggingRetentionProvider = new LoggingRetentionProvider(logProvider, fileFolderManagerProvider.EndpointLogFile, 86400000, 50000000, 4);

            communicationSecurityProvider = new CommunicationSecurityProvider(cmcSdkSettings, logProvider);
            // Both transport settings are applied before the request and socket clients are
            // constructed below.
            communicationSecurityProvider.EnforceTls12();
            communicationSecurityProvider.EnforceRemoteCertificateValidation();

            cryptographyProvider = new CryptographyProvider();

            securityProvider = new SecurityProvider(true);
            cacheProvider = new CacheProvider(fileFolderManagerProvider, securityProvider, logProvider);

            platformRegions = new PlatformRegions(logProvider, cmcSdkSettings, consumerType);

            // The single request client shared by the protected store, socket replies and every
            // API facade, so one subscription to its unauthorised event covers requests made
            // through any of them.
            roeClient = new RoeClient(logProvider, cacheProvider, platformRegions, consumerType, cmcSdkSettings, protocolVersion);
            endpointDeltaProvider = new EndpointDeltaProvider(logProvider, fileFolderManagerProvider, securityProvider);

            activityProvider = new EndpointActivityProvider();

            @protected = new Protected(logProvider, cacheProvider, roeClient);

            SocketClient = new SocketClient(logProvider, cacheProvider, cryptographyProvider, communicationSecurityProvider, activityProvider, cmcSdkSettings, roeClient, protocolVersion);
            SocketReplies = new SocketReplies(logProvider, cacheProvider, roeClient);

            Access = new Access(logProvider, cacheProvider, platformRegions, endpointDeltaProvider, roeClient);
            Authentication = new Authentication(logProvider, cacheProvider, roeClient);
            Billing = new Billing(logProvider, cacheProvider, roeClient);
            Infrastructure = new Infrastructure(logProvider, cacheProvider, @protected, endpointDeltaProvider, roeClient);
            Licensing = new Licensing(logProvider, cacheProvider, roeClient);
            Reporting = new Reporting(logProvider, cacheProvider, roeClient);
            Helpers = new Helpers(logProvider, cacheProvider);

            // Handlers are attached only after every member is assigned, so a callback cannot
            // reach a member that is still null.
            roeClient.OnUnauthorized += RoeClient_OnUnauthorized;
            SocketClient.OnConnect += SocketClient_OnConnect;
            SocketClient.OnDisconnect += SocketClient_OnDisconnect;
            loggingRetentionProvider.Start();
        }

        /// <summary>
        /// Stops the heartbeat first, then drops the socket, then notifies the host. Disposal and
        /// clearing happen under the lock, so they cannot interleave with a connect that is
        /// creating a timer.
        /// </summary>
        private void RoeClient_OnUnauthorized() {
            lock (heartbeatSyncRoot) {
                heartbeatTimer?.Dispose();
                heartbeatTimer = null;
            }
            SocketClient.Disconnect();
            OnUnauthorised?.Invoke();
        }

        private void SocketClient_OnConnect() {
            lock (heartbeatSyncRoot) {
                if (heartbeatTimer == null) {
                    // First tick comes 15 seconds after connecting, then every 30 minutes. The
                    // null check means repeated connect events keep the existing schedule instead
                    // of stacking timers.
                    heartbeatTimer = new Timer(Heartbeat, null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(30));
                }
            }
        }

        private void SocketClient_OnDisconnect() {
            lock (heartbeatSyncRoot) {
                // A disconnect when no timer exists, such as one after an unauthorised teardown,
                // is ignored.
                if (heartbeatTimer == null) {
                    return;
                }
                heartbeatTimer.Dispose();
                heartbeatTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Holding the lock during the protected-store update means a
        /// disconnect waits for an update already in progress before it disposes the timer.
        /// </summary>
        private void Heartbeat(Object state) {
            lock (heartbeatSyncRoot) {
                @protected.UpdateLastInfrastructureUpdate(false);
            }
        }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two racing first callers from both constructing. The settings argument
        /// is used only by the call that constructs; later calls ignore it.
        /// </summary>
        public static EndpointSdkProvider GetInstance(ICmcSdkSettings cmcSdkSettings) {
            if (instance == null) {
                lock (singletonSyncRoot) {
                    if (instance == null)
                        instance = new EndpointSdkProvider(cmcSdkSettings);
                }
            }
            return instance;
        }
    }
}
