/*
 * Provides one process-wide client for the management service. GetInstance is the only caller of
 * the private constructor, which gets the SDK provider, subscribes to its unauthorised event and
 * builds the API and socket wrappers; they all share that provider and the component logger.
 * Connection state sits in public static fields (LatestCmcConnectionStateUpdate, Authenticated,
 * FirstTimeConnect, IsUnRegistering), guarded where needed by the public static locks, and the
 * socket client reads and writes them. DecryptString builds an RSA provider from the configured
 * key pair on first use and reuses it until ClearCryptographyProvider drops it.
 */
using WelleRix.Sdk.PhysicalServer;
using WelleRix.Sdk.Provider.Security;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud.Sockets;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.CmcClient.Api;
using Lannoto.PhysicalBackup.Providers.CmcClient.Helpers;
using Lannoto.PhysicalBackup.Providers.CmcClient.Sockets;
using Lannoto.PhysicalBackup.Providers.Config;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Lannoto.PhysicalBackup.Providers.CmcClient
{
    public sealed class CmcClientProvider : BaseComponent, ICmcClient
    {
        public IAccess Access { get; }
        public IBilling Billing { get; }
        public IInfrastructure Infrastructure { get; }
        public ILicensing Licensing { get; }
        public IReporting Reporting { get; }

        public ISocketClient SocketClient { get; }
        public ISocketEvents SocketEvents { get; }

        private readonly PhysicalServerSdkProvider physicalServerSdkProvider;

        private CryptographyProvider cryptographyProvider;
        private RSACryptoServiceProvider rsaCryptoServiceProvider;

        private static readonly object instanceLock = new object();
        private static CmcClientProvider cmcClientInstance;

        public static readonly object AuthenticatedLock = new object();

        public static readonly object FirstTimeConnectLock = new object();

        /// <summary>
        /// The delegate held here is handed to SocketClient when the singleton is built, so a
        /// handler must be assigned before the first GetInstance call; assigning this field
        /// afterwards does not reach SocketClient.
        /// </summary>
        public static EventHandler<CmcConnectionState> MainUpdateProgressEvent;
        public static IUIFunctions UIFunctions { get; set; }

        /// <summary>
        /// Created in the constructor; IsConnected and IsRegistered read its status, and
        /// SocketClient picks it up when it is built.
        /// </summary>
        public static CmcConnectionState LatestCmcConnectionStateUpdate;

        public static bool IsUnRegistering = false;

        public static volatile bool Authenticated;
        public static volatile bool FirstTimeConnect;

        private readonly object lockLogger = new object();
        private CmcClientProvider() : base("CmcClient")
        {
            lock (FirstTimeConnectLock)
            {
                // Set before SocketClient exists so that the first Connect call treats a failed
                // attempt as the first-connect case and schedules a retry.
                FirstTimeConnect = true;
            }

            this.physicalServerSdkProvider = PhysicalServerSdkProvider.GetInstance(new Helpers.CmcCommunicationSecuritySettings());
            this.physicalServerSdkProvider.OnUnauthorised += PhysicalServerSdkProvider_OnUnauthorised;

            // Must come before the SocketClient is built, because its constructor reads this field
            // and logs its values straight away.
            LatestCmcConnectionStateUpdate = new CmcConnectionState();

            this.Access = new Access(this.Logger, this.physicalServerSdkProvider);
            this.SocketClient = new SocketClient(this.Logger, this.physicalServerSdkProvider, MainUpdateProgressEvent);
            this.SocketEvents = new SocketEvents(this.Logger, this.physicalServerSdkProvider);
            this.Infrastructure = new Infrastructure(this.Logger, this.physicalServerSdkProvider);
            this.Reporting = new Reporting(this.Logger, this.physicalServerSdkProvider);
            this.Licensing = new Api.Licensing(this.Logger, this.physicalServerSdkProvider);
            this.Billing = new Billing(this.Logger, this.physicalServerSdkProvider);
        }

        public void Connect()
        {
            // The returned task is not awaited, so a failed connect shows up only in the log and
            // in state updates.
            this.SocketClient.ConnectAsync();     
        }

        private void PhysicalServerSdkProvider_OnUnauthorised()
        {
            //status update that the auth key needs updating
            this.Logger.Info("Received Unauthorised event");
            lock (AuthenticatedLock)
            {
                // Only clears the flag; the connection status is left unchanged and no reconnect
                // is started here.
                Authenticated = false;
            }
        }

        public static CmcClientProvider GetInstance()
        {
            // The check outside the lock skips locking once the instance exists; the second check
            // stops two threads that both saw null from building two instances.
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
            return (LatestCmcConnectionStateUpdate.CmcConnectionStatus == CmcConnectionStatus.Connected);
        }

        public static bool IsRegistered()
        {
            // Reconnecting and Connected both count as registered; only NotRegistered gives false.
            return LatestCmcConnectionStateUpdate.CmcConnectionStatus != CmcConnectionStatus.NotRegistered;
        }

        public override void Init()
        {
            lock (this.lockLogger)
            {
                // Keeps an existing logger and creates one at most once, even if Init runs on
                // several threads.
                if (this.Logger == null)
                {
                    this.Logger = ServiceTracing.InitTraceSource("CmcClient", this);
                }
            }

            this.Logger.Info($"Init for component {this.ComponentName} executed.");
        }

        public string DecryptString(string encryptedString)
        {
            // Uses the same lock as GetInstance and ClearCryptographyProvider, so decryption never
            // overlaps with clearing the provider.
            lock (CmcClientProvider.instanceLock)
            {
                if (this.cryptographyProvider == null)
                {
                    //create
                    this.CreateCryptographyProvider();
                }

                if (encryptedString == null)
                {
                    return null;
                }

                if (string.IsNullOrEmpty(encryptedString))
                {
                    return string.Empty;
                }

                // Input must be Base64 text of the encrypted bytes, or FromBase64String throws;
                // the decrypted bytes are read as UTF-8.
                byte[] encodedByteData = Convert.FromBase64String(encryptedString);
                byte[] decodedByteData = this.cryptographyProvider.Decrypt(this.rsaCryptoServiceProvider, encodedByteData);
                return Encoding.UTF8.GetString(decodedByteData);
            }
        }

        private void CreateCryptographyProvider()
        {
            // The key pair is read from the configuration current at this moment; a later change
            // takes effect only after ClearCryptographyProvider forces a rebuild.
            var cmcSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetCmcSettings();

            this.cryptographyProvider = new CryptographyProvider();
            this.rsaCryptoServiceProvider = this.cryptographyProvider.Generate();
            this.cryptographyProvider.FromXmlString(this.rsaCryptoServiceProvider, cmcSettings.PrivatePublicKeyPair);
        }

        public void ClearCryptographyProvider()
        {
            lock (CmcClientProvider.instanceLock)
            {
                // Only the cryptography provider is nulled, but the next DecryptString sees null
                // and recreates both it and the RSA instance.
                this.cryptographyProvider = null;
            }
        }
    }
}
