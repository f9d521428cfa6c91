/*
 * Builds client-side WCF channel factories for the agent's IAgentService over net.tcp and shuts
 * them down again. GetChannelFactory reads an AgentServiceConnectionDetails instance for the
 * address, the Windows credentials and one of its five timeout sets, chosen by
 * AgentServiceTimeoutType. It also attaches a client certificate that is created once and shared
 * by every factory. The caller creates and opens channels from the returned factory, then hands
 * both the factory and the channel to SafelyDisposeChannelFactory, as ProxyHelper.OpenConnection
 * does in its finally block.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Lannoto.Agent.Interface;
using Lannoto.Base.Security;

namespace Lannoto.Agent.Proxy
{
    public static class AgentServiceClientManager
    {
        /// <summary>
        /// Backing field for Certificate; it stays null until the first read and then holds the one
        /// generated certificate for the rest of the process.
        /// </summary>
        private static X509Certificate2 _certificate;

        public static X509Certificate2 Certificate
        {
            get
            {
                // Generated on first access only, so every later factory reuses the same instance
                // instead of creating a new certificate.
                if (_certificate == null)
                {
                    _certificate = CertificateGenerator.GenerateCertificate("TempAltClientCert");
                }
                return _certificate;
            }
        }

        /// <summary>
        /// Selects which of the five timeout sets in AgentServiceConnectionDetails the binding
        /// copies.
        /// </summary>
        public enum AgentServiceTimeoutType
        {
            Short,
            Medium,
            Long,
            Infinite,
            Custom
        }

        public static ChannelFactory<IAgentService> GetChannelFactory(
            AgentServiceConnectionDetails connectionManager,
            AgentServiceTimeoutType timeoutType = AgentServiceTimeoutType.Short)
        {
            var netTcpBinding = new NetTcpBinding();

            // Each case copies all four timeouts from the matching set. Example: Medium with
            // default details gives 30 s to open and close and 5 min to send and receive.
            switch (timeoutType)
            {
                case AgentServiceTimeoutType.Short:
                    netTcpBinding.OpenTimeout = connectionManager.ShortTimeouts.OpenTimeout;
                    netTcpBinding.CloseTimeout = connectionManager.ShortTimeouts.CloseTimeout;
                    netTcpBinding.SendTimeout = connectionManager.ShortTimeouts.SendTimeout;
                    netTcpBinding.ReceiveTimeout = connectionManager.ShortTimeouts.ReceiveTimeout;
                    break;
                case AgentServiceTimeoutType.Medium:
                    netTcpBinding.OpenTimeout = connectionManager.MediumTimeouts.OpenTimeout;
                    netTcpBinding.CloseTimeout = connectionManager.MediumTimeouts.CloseTimeout;
                    netTcpBinding.SendTimeout = connectionManager.MediumTimeouts.SendTimeout;
                    netTcpBinding.ReceiveTimeout = connectionManager.MediumTimeouts.ReceiveTimeout;
                    break;
                case AgentServiceTimeoutType.Long:
                    netTcpBinding.OpenTimeout = connectionManager.LongTimeouts.OpenTimeout;
                    netTcpBinding.CloseTimeout = connectionManager.LongTimeouts.CloseTimeout;
                    netTcpBinding.SendTimeout = connectionManager.LongTimeouts.SendTimeout;
                    netTcpBinding.ReceiveTimeout = connectionManager.LongTimeouts.ReceiveTimeout;
                    break;
                case AgentServiceTimeoutType.Infinite:
                    netTcpBinding.OpenTimeout = connectionManager.InfiniteTimeouts.OpenTimeout;
                    netTcpBinding.CloseTimeout = connectionManager.InfiniteTimeouts.CloseTimeout;
                    netTcpBinding.SendTimeout = connectionManager.InfiniteTimeouts.SendTimeout;
                    netTcpBinding.ReceiveTimeout = connectionManager.InfiniteTimeouts.ReceiveTimeout;
                    break;
                // Custom, and any value outside the named members, falls through to this branch
                // and uses CustomTimeouts.
                default:
                    netTcpBinding.OpenTimeout = connectionManager.CustomTimeouts.OpenTimeout;
                    netTcpBinding.CloseTimeout = connectionManager.CustomTimeouts.CloseTimeout;
                    netTcpBinding.SendTimeout = connectionManager.CustomTimeouts.SendTimeout;
                    netTcpBinding.ReceiveTimeout = connectionManager.CustomTimeouts.ReceiveTimeout;
                    break;
            }

            // The transport layer is secured with the client certificate set further down, while
            // each message also carries Windows credentials.
            netTcpBinding.Security.Mode = SecurityMode.TransportWithMessageCredential;
            netTcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            netTcpBinding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;

            netTcpBinding.MaxReceivedMessageSize = 20971520; // 20MB
            netTcpBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue; // Set to max since its very liebral
            netTcpBinding.ReaderQuotas.MaxArrayLength = 2097152;

            var tcpEndpoint = new Uri(string.Format("net.tcp://{0}:{1}/{2}",
                                                    connectionManager.ServerAddress,
                                                    connectionManager.ServerPort,
                                                    connectionManager.ServerWcfChannelName));

            // The expected DNS identity is the same name AgentServiceManager passes to
            // CertificateGenerator for the service certificate.
            var tcpFactory = new ChannelFactory<IAgentService>(netTcpBinding, new EndpointAddress(tcpEndpoint, EndpointIdentity.CreateDnsIdentity("TempAltCert")));

            //dodgy hack to loosen the serialisation limit, we should only get the data when requested not all the way back
            foreach (var opDescr in tcpFactory.Endpoint.Contract.Operations)
            {
                // Operations that lack this behavior keep their existing limit.
                var dataContractBehavior = opDescr.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = 655360;
                }
            }

            // Integrated mode sends the identity of the running process. Otherwise the explicit
            // Domain, UserName and Password are used, and these default to empty strings.
            if (connectionManager.UseIntegratedWindowsSecurity)
            {
                tcpFactory.Credentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;
            }
            else
            {
                tcpFactory.Credentials.Windows.ClientCredential.Domain = connectionManager.Domain;
                tcpFactory.Credentials.Windows.ClientCredential.UserName = connectionManager.UserName;
                tcpFactory.Credentials.Windows.ClientCredential.Password = connectionManager.Password;
            }

            // Delegation lets the service use the caller's Windows identity when it in turn
            // reaches other machines.
            tcpFactory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Delegation;
            tcpFactory.Credentials.ClientCertificate.Certificate = Certificate;

            // The service certificate is neither chain-validated nor checked for revocation, so
            // the certificate generated in BuildService is accepted as is.
            tcpFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            tcpFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

            return tcpFactory;
        }

        /// <summary>
        /// Closes the channel and then the factory, swallowing any exception from either so that a
        /// cleanup failure cannot replace an exception already propagating in the caller.
        /// disposedCorrectly is true only when a non-null factory was both closed and disposed
        /// without throwing. A failure on the channel alone does not affect it, and a null factory
        /// leaves it false.
        /// </summary>
        public static void SafelyDisposeChannelFactory(ChannelFactory<IAgentService> tcpFactory, IClientChannel tcpProxy, out bool disposedCorrectly)
        {
            disposedCorrectly = false;

            try
            {
                if (tcpProxy != null)
                {
                    tcpProxy.Dispose();
                    tcpProxy = null;
                }
            }
            catch (Exception) { }

            try
            {
                if (tcpFactory != null)
                {
                    // If Close throws, Dispose is skipped and the flag stays false.
                    tcpFactory.Close();
                    ((IDisposable)tcpFactory).Dispose();
                    tcpFactory = null;
                    disposedCorrectly = true;
                }
            }
            catch (Exception) { }
        }
    }
}
