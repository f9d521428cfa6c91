/*
 * Builds a single process-wide SDK object that creates the shared logging, file folder, security,
 * cache, region, delta and RoeClient services and hands them to the API surfaces it exposes
 * (socket client, socket replies, authentication, access, reporting, settings and helpers).
 * Creation is lazy, and the settings passed to the first GetInstance call decide the whole
 * configuration. After the socket client connects, a timer calls Access.Heartbeat every thirty
 * minutes. When RoeClient reports an unauthorized response, the timer is disposed, the socket is
 * disconnected and OnUnauthorised is raised to callers.
 */
using WelleRix.Sdk.Baas.Api;
using WelleRix.Sdk.Baas.Roe;
using WelleRix.Sdk.Baas.Socket;
using WelleRix.Sdk.Baas.Socket.Replies;
using WelleRix.Sdk.Base.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Api.Authentication;
using WelleRix.Sdk.Contracts.Interfaces.Api.Baas;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Platform;
using WelleRix.Sdk.Contracts.Interfaces.Retention;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Contracts.Interfaces.Socket;
using WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Baas;
using WelleRix.Sdk.Provider.Data;
using WelleRix.Sdk.Provider.FileFolderManager;
using WelleRix.Sdk.Provider.Logging;
using WelleRix.Sdk.Provider.Retention;
using WelleRix.Sdk.Provider.Security;
using WelleRix.Contracts.Dto.Enums.Common;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace WelleRix.Sdk.Baas
{
    public sealed class BaasSdkProvider : IBaasSdkProvider
    {
        /// <summary>
        /// Raised only after the heartbeat timer is stopped and the socket client is disconnected,
        /// so subscribers see a quiet SDK.
        /// </summary>
        public event System.Action OnUnauthorised;

        /// <summary>
        /// Volatile so a thread reading the field outside the lock in GetInstance sees either null
        /// or the fully published instance.
        /// </summary>
        private static volatile BaasSdkProvider instance;
        private static object syncRoot = new object();
        /// <summary>
        /// Separate lock that guards creating and disposing the timer and also runs each heartbeat
        /// under it.
        /// </summary>
        private static object syncTimer = new object();
        private Timer timer;

        private readonly ILogProvider logProvider;
        private readonly ICryptographyProvider cryptographyProvider;
        private readonly ISecurityProvider securityProvider;
        private readonly ICacheProvider cacheProvider;
        private readonly IPlatformRegions platformRegions;
        private readonly IBaasDeltaProvider baasDeltaProvider;
        private readonly IFileFolderManagerProvider fileFolderManagerProvider;
        private readonly ILoggingRetentionProvider loggingRetentionProvider;

        private readonly RoeClient roeClient;

        /// <summary>
        /// Double-checked locking: the first caller builds the provider, and every later caller
        /// gets the same object while its settings argument is ignored.
        /// </summary>
        public static BaasSdkProvider GetInstance(ICmcSdkSettings cmcSdkSettings)
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        instance = new BaasSdkProvider(cmcSdkSettings);
                    }
                }
            }

            return instance;
        }

        private BaasSdkProvider()
        {
        }

        /// <summary>
        /// Order matters here, because each service is passed into later ones: the file folder
        /// manager supplies the log file path, and Setting must exist before SocketReplies, which
        /// takes it.
        /// </summary>
        private BaasSdkProvider(ICmcSdkSettings cmcSdkSettings)
        {
            fileFolderManagerProvider = new FileFolderManagerProvider(cmcSdkSettings.WorkingFolder, ConsumerType);

            logProvider = new LogProvider(fileFolderManagerProvider.BaasLogFile);
            loggingRetentionProvider = new LoggingRetentionProvider(logProvider, fileFolderManagerProvider.BaasLogFile, 86400000, 50000000, 4);

            cryptographyProvider = new CryptographyProvider();
            securityProvider = new SecurityProvider(true);
            cacheProvider = new CacheProvider(fileFolderManagerProvider, securityProvider, logProvider);

            platformRegions = new PlatformRegions(logProvider, cmcSdkSettings, ConsumerType);

            baasDeltaProvider = new BaasDeltaProvider(logProvider, fileFolderManagerProvider, securityProvider, cacheProvider);

            roeClient = new RoeClient(logProvider, platformRegions, ConsumerType, cacheProvider, cmcSdkSettings, GetProtocolVersion());

            SocketClient = new SocketClient(logProvider, cacheProvider, fileFolderManagerProvider, baasDeltaProvider, cryptographyProvider, cmcSdkSettings, roeClient, GetProtocolVersion());
            Authentication = new Api.Authentication(logProvider, cacheProvider, roeClient);
            Access = new Api.Access(logProvider, cacheProvider, platformRegions, roeClient, baasDeltaProvider);
            Reporting = new Api.Reporting(logProvider, cacheProvider, roeClient, fileFolderManagerProvider);
            Setting = new Api.Setting(logProvider, cacheProvider, baasDeltaProvider, roeClient);
            SocketReplies = new SocketReplies(logProvider, cryptographyProvider, cacheProvider, Setting, roeClient, baasDeltaProvider);
            Helpers = new Helpers(logProvider, cacheProvider);

            // Handlers are attached only after every property is assigned, because they use
            // SocketClient and Access.
            roeClient.OnUnauthorized += RoeClient_OnUnauthorized;
            SocketClient.OnConnect += SocketClient_OnConnect;

            // Retention is started last, once the logger it works on is fully built.
            loggingRetentionProvider.Start();
        }

        private void SocketClient_OnConnect()
        {
            // The null check under the lock means repeated connects keep one timer; its first tick
            // comes thirty minutes after the first connect and then every thirty minutes.
            lock (syncTimer)
            {
                if (timer == null)
                    timer = new Timer(Heartbeat, null, System.TimeSpan.FromMinutes(30), System.TimeSpan.FromMinutes(30));
            }
        }
        private void Heartbeat(object state)
        {
            // While a heartbeat runs it holds the lock, so the unauthorized handler waits for it
            // before disposing the timer.
            lock (syncTimer)
            {
                Access.Heartbeat();
            }
        }
        private void RoeClient_OnUnauthorized()
        {
            lock (syncTimer)
            {
                timer?.Dispose();
                // Clearing the field lets the next OnConnect create a fresh timer.
                timer = null;
            }
            // Disconnect and the event run outside the lock, so subscribers never execute while
            // the timer lock is held.
            SocketClient.Disconnect();
            OnUnauthorised?.Invoke();
        }

        private string GetProtocolVersion()
        {
            // The file version of the executing assembly is used as the protocol version given to
            // RoeClient and SocketClient.
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        /// <summary>
        /// Fixed consumer type shared by the folder manager, region lookup and RoeClient.
        /// </summary>
        private ConsumerType ConsumerType => ConsumerType.LannotoOffsiteServer;

        public IBaasSocketClient SocketClient { get; }
        public ISocketReplies SocketReplies { get; }
        public IAuthentication Authentication { get; }
        public IAccess Access { get; }
        public IReporting Reporting { get; }
        public ISetting Setting { get; }
        public IHelpers Helpers { get; }
    }
}
