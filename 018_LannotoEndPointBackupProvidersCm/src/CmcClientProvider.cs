/*
 * Holds the process-wide CMC client: a lazily created singleton that connects one endpoint SDK
 * provider to the access, socket, infrastructure, reporting, licensing and billing API objects it
 * exposes. Connection and authentication status live in static fields, and SocketClient reads and
 * writes the same CmcConnectionState instance. Secret values are decrypted here with an RSA key
 * pair. The key pair is fetched through Access on first use and cached until
 * ClearCryptographyProvider drops it.
 */
using System;
using System.Security.Cryptography;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using WelleRix.Sdk.Endpoint;
using WelleRix.Sdk.Provider.Security;
using Lannoto.EndPointBackup.Common;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud.Sockets;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Providers.CmcClient.Api;
using Lannoto.EndPointBackup.Providers.CmcClient.Helpers;
using Lannoto.EndPointBackup.Providers.CmcClient.Sockets;
using Lannoto.EndPointBackup.Providers.Manager.Config;

namespace Lannoto.EndPointBackup.Providers.CmcClient
{
    public sealed class CmcClientProvider : BaseComponent, ICmcClientProvider
    {
        /// <summary>
        /// Set to false when the SDK reports an unauthorised response; writes here are taken under
        /// AuthenticatedLock.
        /// </summary>
        public static volatile bool Authenticated;
        public static readonly object AuthenticatedLock = new object();
        public static IUiFunctionsManager UiFunctions { get; set; }

        /// <summary>
        /// Set to true when the singleton is built and cleared by SocketClient.Connect after its
        /// first attempt, so the failed-first-connect branch there runs only once.
        /// </summary>
        public static volatile bool FirstTimeConnect;
        public static readonly object FirstTimeConnectLock = new object();


        /// <summary>
        /// Its value is read only when the constructor hands it to SocketClient, so a handler
        /// assigned after the first GetInstance call is not passed to that client.
        /// </summary>
        public static EventHandler<CmcConnectionState> MainUpdateProgressEvent;
        /// <summary>
        /// Single shared state object: SocketClient keeps a reference to this instance and changes
        /// it in place, and IsConnected, IsRegistered and LatestCmcConnectionStateUpdate all read
        /// it.
        /// </summary>
        public static CmcConnectionState CmcConnectionStateUpdate = new CmcConnectionState();
        private static readonly object instanceLock = new object();
        private static ICmcClientProvider cmcClientInstance;
        public static bool IsUnRegistering = false;
        
        public CmcConnectionState LatestCmcConnectionStateUpdate { get { return CmcConnectionStateUpdate; } }

        private readonly object lockLogger = new object();

        private readonly EndpointSdkProvider endpointSdkProvider;

        private CryptographyProvider cryptographyProvider;

        private RSACryptoServiceProvider rsaCryptoServiceProvider;

        /// <summary>
        /// Private so construction goes through GetInstance; every API object receives the same SDK
        /// provider instance and logger.
        /// </summary>
        private CmcClientProvider() : base("CmcClient")
        {
            lock (FirstTimeConnectLock) { FirstTimeConnect = true; }
            endpointSdkProvider = EndpointSdkProvider.GetInstance(new CmcCommunicationSecuritySettings());
            endpointSdkProvider.OnUnauthorised += PhysicalServerSdkProvider_OnUnauthorised;
            Access = new Access(Logger, endpointSdkProvider);
            SocketClient = new SocketClient(Logger, endpointSdkProvider, MainUpdateProgressEvent);
            SocketEvents = new SocketEvents(Logger, endpointSdkProvider);
            Infrastructure = new Infrastructure(Logger, endpointSdkProvider);
            Reporting = new Reporting(Logger, endpointSdkProvider);
            Licensing = new Licensing(Logger, endpointSdkProvider);
            Billing = new Billing(Logger, endpointSdkProvider);
        }

        private void PhysicalServerSdkProvider_OnUnauthorised()
        {
            Logger.Info("Received Unauthorised event", this);
            lock (AuthenticatedLock) { Authenticated = false; }
        }

        /// <summary>
        /// Double-checked locking: the unlocked null test keeps the common path lock-free, and the
        /// second test inside the lock stops two racing threads from each building a provider.
        /// </summary>
        public static ICmcClientProvider GetInstance()
        {
            if (cmcClientInstance == null)
            {
                lock (instanceLock)
                {
                    if (cmcClientInstance == null)
                    {
                        cmcClientInstance = new CmcClientProvider();
                    }
                }
            }
            return cmcClientInstance;
        }

        public static bool IsConnected()
        {
            return CmcConnectionStateUpdate.CmcConnectionStatus == CmcConnectionStatus.Connected;
        }

        /// <summary>
        /// Any status other than NotRegistered counts, so ReConnecting also reports as registered.
        /// </summary>
        public static bool IsRegistered()
        {
            return CmcConnectionStateUpdate.CmcConnectionStatus != CmcConnectionStatus.NotRegistered;
        }

        public override void Init()
        {
            // Locked so concurrent Init calls create the trace source only once.
            lock (lockLogger)
            {
                if (Logger == null)
                {
                    Logger = ServiceTracing.InitTraceSource("CmcClient");
                }
            }
            Logger.Info("Init for component " + ComponentName + " executed.", this);
        }

        public IAccess Access { get; }
        public IBilling Billing { get; }
        public IInfrastructure Infrastructure { get; }
        public ILicensing Licensing { get; }
        public IReporting Reporting { get; }
        public ISocketClient SocketClient { get; }
        public ISocketEvents SocketEvents { get; }

        /// <summary>
        /// Decrypts with the private key and returns the decrypted string
        /// </summary>
        /// <param name="encryptedString">The encrypted string</param>
        /// <returns></returns>
        public string DecryptString(string encryptedString)
        {
            // Shares instanceLock with singleton creation and ClearCryptographyProvider, so the
            // provider cannot be cleared while a decryption is running.
            lock (instanceLock)
            {
                // The key pair is loaded before the null and empty checks, so even a null argument
                // triggers the Access call on first use.
                if (cryptographyProvider == null)
                {
                    CreateCryptographyProvider();
                }

                if (encryptedString == null)
                {
                    return null;
                }

                if (string.IsNullOrEmpty(encryptedString))
                {
                    return "";
                }


                // Input must be Base64; anything else makes Convert.FromBase64String throw
                // FormatException, which is not caught here.
                byte[] encryptedPassword = Convert.FromBase64String(encryptedString);
                byte[] decryptedPasswordBytes = cryptographyProvider.Decrypt(rsaCryptoServiceProvider, encryptedPassword);
                return System.Text.Encoding.UTF8.GetString(decryptedPasswordBytes);
            }
        }
        
        private void CreateCryptographyProvider()
        {
            cryptographyProvider = new CryptographyProvider();
            // Generate creates the RSA object, whose key is then loaded from the XML key pair
            // returned by Access.
            rsaCryptoServiceProvider = cryptographyProvider.Generate();
            string publicPrivateKeyPair = Access.GetPrivatePublicKeyPair();
            cryptographyProvider.FromXmlString(rsaCryptoServiceProvider, publicPrivateKeyPair);
        }
        
        /// <summary>
        ///  Updates the settings held by the cmc client base.
        ///  The reason this function exists inside the client is to avoid unnecessary 
        ///  dependencies between Agents.
        /// </summary>
        /// <param name="cmcSettings">CMC Settings used to update the cached versions.</param>
        public void UpdateCmcSettingsCache(CmcSettings cmcSettings)
        {
            Common.BaseApi.UpdateCmcSettingsCache(cmcSettings);
        }
        
        /// <summary>
        /// Cryptography provider must be cleared if changes to registration are made else the password will not be able to be decrypted
        /// </summary>
        public void ClearCryptographyProvider()
        {
            lock (instanceLock)
            {
                // Only the provider reference is cleared; the next DecryptString sees null and
                // reloads the key pair through Access.
                cryptographyProvider = null;
            }
        }
    }
}
