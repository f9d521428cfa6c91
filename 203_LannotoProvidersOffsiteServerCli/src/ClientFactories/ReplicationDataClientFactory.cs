/*
 * Builds a WCF channel factory for the replication data service over net.tcp, and tears such a
 * factory down again. GetChannelFactory reads the address, port, channel name and timeout sets
 * from the connection details, then configures a NetTcpBinding in three steps: timeouts, transport
 * and size limits, then security. It then hands the binding to CreateFactory, which sets
 * serializer limits and client credentials. The caller opens channels from the returned factory
 * and later passes both the factory and its proxy to SafelyDisposeChannelFactory.
 */
using System;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Wcf;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;

namespace Lannoto.Providers.OffsiteServer.Client.ClientFactories {
    public static class ReplicationDataClientFactory {
        /// <summary>
        /// Returns an unopened factory. If the caller omits timeoutType, the Long timeout set is
        /// applied.
        /// </summary>
        public static ChannelFactory<IReplicationDataService> GetChannelFactory(
            ReplicationDataConnectionDetails connectionManager, ServiceTimeoutType timeoutType = ServiceTimeoutType.Long) {
            var serverAddress = connectionManager.ServerAddress;
            var serverPort = connectionManager.ServerPort;
            var channelName = connectionManager.ServerWcfChannelName;
            var tcpBinding = new NetTcpBinding();

            // The binding is fully configured here, before CreateFactory passes it to the
            // ChannelFactory constructor.
            SetTimeout(tcpBinding, connectionManager, timeoutType);
            SetBindingProperties(tcpBinding);
            SetSecurity(tcpBinding);

            var service = CreateFactory(new Uri($"net.tcp://{serverAddress}:{serverPort}/{channelName}"), tcpBinding, connectionManager);

            return service;
        }

        /// <summary>
        /// Copies all four binding timeouts (open, close, send, receive) from one of the timeout
        /// sets in the connection details, chosen by timeoutType.
        /// </summary>
        private static void SetTimeout(NetTcpBinding tcpBinding, ReplicationDataConnectionDetails connectionManager,
            ServiceTimeoutType timeoutType)
        {
            switch (timeoutType)
            {
                case ServiceTimeoutType.Short:
                    tcpBinding.OpenTimeout = connectionManager.ShortTimeouts.OpenTimeout;
                    tcpBinding.CloseTimeout = connectionManager.ShortTimeouts.CloseTimeout;
                    tcpBinding.SendTimeout = connectionManager.ShortTimeouts.SendTimeout;
                    tcpBinding.ReceiveTimeout = connectionManager.ShortTimeouts.ReceiveTimeout;
                    break;

                case ServiceTimeoutType.Medium:
                    tcpBinding.OpenTimeout = connectionManager.MediumTimeouts.OpenTimeout;
                    tcpBinding.CloseTimeout = connectionManager.MediumTimeouts.CloseTimeout;
                    tcpBinding.SendTimeout = connectionManager.MediumTimeouts.SendTimeout;
                    tcpBinding.ReceiveTimeout = connectionManager.MediumTimeouts.ReceiveTimeout;
                    break;

                case ServiceTimeoutType.Long:
                    tcpBinding.OpenTimeout = connectionManager.LongTimeouts.OpenTimeout;
                    tcpBinding.CloseTimeout = connectionManager.LongTimeouts.CloseTimeout;
                    tcpBinding.SendTimeout = connectionManager.LongTimeouts.SendTimeout;
                    tcpBinding.ReceiveTimeout = connectionManager.LongTimeouts.ReceiveTimeout;
                    break;

                case ServiceTimeoutType.Infinity:
                    tcpBinding.OpenTimeout = connectionManager.InfiniteTimeouts.OpenTimeout;
                    tcpBinding.CloseTimeout = connectionManager.InfiniteTimeouts.CloseTimeout;
                    tcpBinding.SendTimeout = connectionManager.InfiniteTimeouts.SendTimeout;
                    tcpBinding.ReceiveTimeout = connectionManager.InfiniteTimeouts.ReceiveTimeout;
                    break;

                // Any timeoutType other than the four named ones falls through to CustomTimeouts,
                // so a newly added enum member silently gets the custom values.
                default:
                    tcpBinding.OpenTimeout = connectionManager.CustomTimeouts.OpenTimeout;
                    tcpBinding.CloseTimeout = connectionManager.CustomTimeouts.CloseTimeout;
                    tcpBinding.SendTimeout = connectionManager.CustomTimeouts.SendTimeout;
                    tcpBinding.ReceiveTimeout = connectionManager.CustomTimeouts.ReceiveTimeout;
                    break;
            }
        }

        private static void SetBindingProperties(NetTcpBinding tcpBinding) {
            tcpBinding.TransactionFlow = false;
            // With Buffered transfer, WCF requires MaxBufferSize to equal MaxReceivedMessageSize.
            // That is why both below use the same value; changing one without the other makes the
            // binding fail validation.
            tcpBinding.TransferMode = TransferMode.Buffered;
            tcpBinding.TransactionProtocol = TransactionProtocol.OleTransactions;
            tcpBinding.HostNameComparisonMode = HostNameComparisonMode.StrongWildcard;
            tcpBinding.ListenBacklog = 256;
            tcpBinding.MaxBufferPoolSize = 68157440;
            tcpBinding.MaxBufferSize = 68157440;
            tcpBinding.MaxConnections = 256;
            tcpBinding.MaxReceivedMessageSize = 68157440;
            tcpBinding.ReaderQuotas.MaxDepth = 32;
            // String content length is unbounded, while whole messages stay capped by
            // MaxReceivedMessageSize above.
            tcpBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            tcpBinding.ReaderQuotas.MaxArrayLength = 68157440;
            tcpBinding.ReaderQuotas.MaxBytesPerRead = 4096;
            tcpBinding.ReaderQuotas.MaxNameTableCharCount = 16384;
            tcpBinding.ReliableSession.Ordered = true;
            tcpBinding.ReliableSession.InactivityTimeout = TimeSpan.FromMinutes(10);
            tcpBinding.ReliableSession.Enabled = false;
        }

        private static void SetSecurity(NetTcpBinding tcpBinding) {
            // The TLS transport is secured with certificates, while the user name and password
            // from the connection details travel as message credentials. Changing either
            // credential type means SetFactoryCredentials must supply different credentials.
            tcpBinding.Security.Mode = SecurityMode.TransportWithMessageCredential;
            tcpBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            tcpBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
        }

        private static ChannelFactory<IReplicationDataService> CreateFactory(Uri uri, NetTcpBinding tcpBinding, ReplicationDataConnectionDetails connectionManager) {
            // The endpoint identity is a DNS identity from CertificateGenerator, so the client
            // checks the service against that name rather than the host in the URI.
            var tcpFactory = new ChannelFactory<IReplicationDataService>(tcpBinding, new EndpointAddress(uri, CertificateGenerator.CreateDnsIdentity(CertificateGenerator.Names.LannotoBackupServer)));

            // Raises the object-graph limit on every contract operation that carries a
            // DataContractSerializerOperationBehavior. Operations without one are skipped.
            foreach (var operation in tcpFactory.Endpoint.Contract.Operations) {
                var dataContractBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null) {
                    dataContractBehavior.MaxItemsInObjectGraph = WcfHelper.GetMaxItemsInObjectGraph();
                }
            }

            // Credentials must be set before the factory is opened, because WCF makes them
            // read-only after opening.
            SetFactoryCredentials(tcpFactory, connectionManager);

            return tcpFactory;
        }

        private static void SetFactoryCredentials(ChannelFactory<IReplicationDataService> tcpFactory, ReplicationDataConnectionDetails connectionManager) {
            tcpFactory.Credentials.UserName.UserName = connectionManager.UserName;
            tcpFactory.Credentials.UserName.Password = connectionManager.Password;
            tcpFactory.Credentials.ClientCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.LannotoBackupServer, false);

            tcpFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            tcpFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
        }

        /// <summary>
        /// Closes the proxy and then the factory, swallowing any exception from either step. A
        /// failure disposing the proxy does not stop the factory from being closed.
        /// </summary>
        public static void SafelyDisposeChannelFactory(ChannelFactory<IReplicationDataService> tcpFactory, IClientChannel tcpProxy, out bool disposedCorrectly) {
            disposedCorrectly = false;

            try {
                if (tcpProxy != null) {
                    tcpProxy.Dispose();
                    tcpProxy = null;
                }
            } catch (Exception) {
            }

            // disposedCorrectly becomes true only when the factory is non-null and both Close and
            // Dispose return without throwing. It stays false for a null factory, regardless of
            // what happened to the proxy.
            try {
                if (tcpFactory != null) {
                    tcpFactory.Close();

                    ((IDisposable)tcpFactory).Dispose();
                    tcpFactory = null;

                    disposedCorrectly = true;
                }
            } catch (Exception) {
            }
        }
    }
}
