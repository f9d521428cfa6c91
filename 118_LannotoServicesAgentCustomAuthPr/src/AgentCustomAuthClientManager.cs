/*
 * Builds WCF net.tcp channel factories for the agent's custom-auth service and releases them
 * again. GetChannelFactory picks one timeout profile from the connection details and applies it
 * along with message-size limits, the security mode and the object-graph limit. When the factory
 * exposes credentials, it then fills in the user name, password and client certificate. Callers
 * such as AgentCustomAuthProxyHelper create a channel from that factory, use it, and hand both
 * back to SafelyDisposeChannelFactory, which disposes the channel before the factory. Under Mono
 * the factory runs without security, on a custom binding with transaction flow removed.
 */
using Lannoto.Base.Security;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Lannoto.Services.Agent.CustomAuth.Proxy
{
    public class AgentCustomAuthClientManager : IServiceClientManager
    {
        // Mono's WCF has no reliable session and no message security on net.tcp: there the client
        // runs the same contract without security (and without the user name), as the host does
        // (AgentCustomAuthServiceManager).
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Optional; every use goes through null-conditional calls, so a manager built without a
        /// logger simply skips tracing.
        /// </summary>
        private readonly ILogProvider logProvider;

        public AgentCustomAuthClientManager(ILogProvider logProvider = null)
        {
            this.logProvider = logProvider;
        }

        public ChannelFactory<T> GetChannelFactory<T>(IServiceConnectionDetails connectionDetails, ServiceTimeoutType timeoutType = ServiceTimeoutType.Short)
        {
            var binding = new NetTcpBinding();

            // Each case copies one profile's five values. The default branch covers Custom and any
            // value not listed, so an unknown timeout type still gets CustomTimeouts. With the
            // AgentCustomAuthConnectionDetails defaults, Medium gives 30 s to open and close and 5
            // min to send, receive and go inactive.
            switch (timeoutType)
            {
                case ServiceTimeoutType.Short:
                    binding.OpenTimeout = connectionDetails.ShortTimeouts.OpenTimeout;
                    binding.CloseTimeout = connectionDetails.ShortTimeouts.CloseTimeout;
                    binding.SendTimeout = connectionDetails.ShortTimeouts.SendTimeout;
                    binding.ReceiveTimeout = connectionDetails.ShortTimeouts.ReceiveTimeout;
                    if (!OnMono) binding.ReliableSession.InactivityTimeout = connectionDetails.ShortTimeouts.InactivityTimeout;
                    break;
                case ServiceTimeoutType.Medium:
                    binding.OpenTimeout = connectionDetails.MediumTimeouts.OpenTimeout;
                    binding.CloseTimeout = connectionDetails.MediumTimeouts.CloseTimeout;
                    binding.SendTimeout = connectionDetails.MediumTimeouts.SendTimeout;
                    binding.ReceiveTimeout = connectionDetails.MediumTimeouts.ReceiveTimeout;
                    if (!OnMono) binding.ReliableSession.InactivityTimeout = connectionDetails.MediumTimeouts.InactivityTimeout;
                    break;
                case ServiceTimeoutType.Long:
                    binding.OpenTimeout = connectionDetails.LongTimeouts.OpenTimeout;
                    binding.CloseTimeout = connectionDetails.LongTimeouts.CloseTimeout;
                    binding.SendTimeout = connectionDetails.LongTimeouts.SendTimeout;
                    binding.ReceiveTimeout = connectionDetails.LongTimeouts.ReceiveTimeout;
                    if (!OnMono) binding.ReliableSession.InactivityTimeout = connectionDetails.LongTimeouts.InactivityTimeout;
                    break;
                case ServiceTimeoutType.Infinite:
                    binding.OpenTimeout = connectionDetails.InfiniteTimeouts.OpenTimeout;
                    binding.CloseTimeout = connectionDetails.InfiniteTimeouts.CloseTimeout;
                    binding.SendTimeout = connectionDetails.InfiniteTimeouts.SendTimeout;
                    binding.ReceiveTimeout = connectionDetails.InfiniteTimeouts.ReceiveTimeout;
                    if (!OnMono) binding.ReliableSession.InactivityTimeout = connectionDetails.InfiniteTimeouts.InactivityTimeout;
                    break;
                case ServiceTimeoutType.Sbl:
                    binding.OpenTimeout = connectionDetails.SblTimeouts.OpenTimeout;
                    binding.CloseTimeout = connectionDetails.SblTimeouts.CloseTimeout;
                    binding.SendTimeout = connectionDetails.SblTimeouts.SendTimeout;
                    binding.ReceiveTimeout = connectionDetails.SblTimeouts.ReceiveTimeout;
                    if (!OnMono) binding.ReliableSession.InactivityTimeout = connectionDetails.SblTimeouts.InactivityTimeout;
                    break;
                default:
                    binding.OpenTimeout = connectionDetails.CustomTimeouts.OpenTimeout;
                    binding.CloseTimeout = connectionDetails.CustomTimeouts.CloseTimeout;
                    binding.SendTimeout = connectionDetails.CustomTimeouts.SendTimeout;
                    binding.ReceiveTimeout = connectionDetails.CustomTimeouts.ReceiveTimeout;
                    if (!OnMono) binding.ReliableSession.InactivityTimeout = connectionDetails.CustomTimeouts.InactivityTimeout;
                    break;
            }

            // Mirrors the host binding in AgentCustomAuthServiceManager, which sets the same
            // security mode, credential type and size limits; both ends of the channel have to
            // agree on these.
            binding.Security.Mode = OnMono ? SecurityMode.None : SecurityMode.TransportWithMessageCredential;
            binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            // Caps a received message at 20971520 bytes. Below, arrays are capped at 2097152
            // elements, while string content is left unbounded.
            binding.MaxReceivedMessageSize = 20971520;

            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = 2097152;

            var uri = new Uri("net.tcp://" + connectionDetails.ServerAddress + ":" + connectionDetails.ServerPort + "/" + connectionDetails.ServerWcfChannelName);
            // The endpoint carries a DNS identity built by CertificateGenerator for the
            // BackupAgent name, which WCF compares with the identity the service presents when it
            // secures the connection.
            var endpoint = new EndpointAddress(uri, CertificateGenerator.CreateDnsIdentity(CertificateGenerator.Names.BackupAgent));
            // Mono's net.tcp always adds a transaction flow element, whose factory leaves a completed
            // TransactionScope on the thread that closes it (see BackupAgentClientManager).
            Binding factoryBinding = binding;
            if (OnMono) { var custom = new CustomBinding(binding); custom.Elements.Remove<TransactionFlowBindingElement>(); factoryBinding = custom; }
            var factory = new ChannelFactory<T>(factoryBinding, endpoint);

            // Fixes 'InvalidOperationException' in MaxItemsInObjectGraph when passing very large amounts of data over WCF
            foreach (var operation in factory.Endpoint.Contract.Operations)
            {
                // Runs before any channel exists, because the factory reads its description when
                // it opens, and CreateChannel triggers that. Operations without a data-contract
                // serializer behavior keep their default limit.
                var dataContractBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = Lannoto.Base.Utilities.Wcf.WcfHelper.GetMaxItemsInObjectGraph();
                }
            }

            // Without a credentials object there is nothing to fill in, so the factory is returned
            // with only the binding settings.
            if (factory.Credentials == null)
            {
                return factory;
            }

            // Under TransportWithMessageCredential these travel with each message and are checked
            // on the host by AgentCustomAuthUserNamePasswordValidator.
            factory.Credentials.UserName.UserName = connectionDetails.Username;
            factory.Credentials.UserName.Password = connectionDetails.Password;
            factory.Credentials.ClientCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.BackupAgent);
            // This line and the next turn off chain validation and revocation checking of the
            // service certificate; the host does the same for client certificates.
            factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            factory.Credentials.ServiceCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

            return factory;
        }

        /// <summary>
        /// Disposes the proxy first, then closes and disposes the factory, logging and swallowing
        /// any exception from either step so the method can run inside a finally block.
        /// disposedCorrectly ends true only when the factory was closed and disposed without error.
        /// A null factory leaves it false even when the proxy disposed cleanly, while a failing
        /// proxy disposal alone does not make it false.
        /// </summary>
        public void SafelyDisposeChannelFactory<T>(ChannelFactory<T> tcpFactory, IClientChannel tcpProxy, out bool disposedCorrectly)
        {
            disposedCorrectly = false;

            try
            {
                tcpProxy?.Dispose();
            }
            catch (Exception e)
            {
                logProvider?.Trace(logProvider?.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), e);
            }

            try
            {
                if (tcpFactory == null)
                {
                    return;
                }

                tcpFactory.Close();
                ((IDisposable)tcpFactory).Dispose();

                disposedCorrectly = true;
            }
            catch (Exception e)
            {
                logProvider?.Trace(logProvider?.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), e);
            }
        }
    }
}
