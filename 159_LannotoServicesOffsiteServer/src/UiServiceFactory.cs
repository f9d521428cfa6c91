using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Lannoto.Base.Security;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;

namespace Lannoto.Services.OffsiteServer
{
    using System.Net;

    /// <summary>
    ///     Implements functionality for the UI Services
    /// </summary>
    public static class UiServiceFactory
    {
        /// <summary>
        ///     Builds the service.
        /// </summary>
        /// <param name="handlerClass">The handler class.</param>
        /// <param name="providerFactory">The provider factory implementation</param>
        /// <param name="handlerClassAddress">The handler class address.</param>
        /// <param name="listenOnAddress">The listen on address.</param>
        /// <param name="listenOnPort">The listen on port.</param>
        /// <returns></returns>
        public static ServiceHost BuildService(IOffsiteServerUiService handlerClass, IOffsiteServerProviderFactory providerFactory, string handlerClassAddress, IPAddress listenOnAddress, int listenOnPort)
        {
            var binding = new NetTcpBinding();
            // Windows credentials are checked at both the transport and the message level.
            binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            binding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
            // Mono's WCF has no message security over net.tcp: there the channel keeps its Windows
            // transport security only (203's client does the same).
            if (Type.GetType("Mono.Runtime") != null) binding.Security.Mode = SecurityMode.Transport;
            // 20971520 bytes = 20 MB per message, with arrays capped at 2097152 (2 MB). String
            // content length is not limited.
            binding.MaxReceivedMessageSize = 20971520;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = 2097152;

            // All three throttles are raised to int.MaxValue, so WCF puts no limit on concurrent
            // sessions, instances or calls.
            var serviceThrottlingBehavior = new ServiceThrottlingBehavior()
            {
                MaxConcurrentSessions = int.MaxValue,
                MaxConcurrentInstances = int.MaxValue,
                MaxConcurrentCalls = int.MaxValue
            };

            // handlerClass is an instance, so WCF runs it as a singleton. Every call goes to the
            // same object.
            ServiceHost host = new ServiceHost(handlerClass, new Uri(string.Format("net.tcp://{0}:{1}", listenOnAddress, listenOnPort)));
            host.Description.Behaviors.Add(serviceThrottlingBehavior);
            host.AddServiceEndpoint(typeof(IOffsiteServerUiService), binding, handlerClassAddress);

            host.Credentials.ServiceCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.RCF, true);
            // Client certificates are not validated or checked for revocation. Callers are
            // authenticated by their Windows credentials.
            host.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            host.Credentials.ClientCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
            
            // Open throws if the port is in use. The caller catches this, so no host is stored.
            host.Open();
            // Mono's ServiceHost.Open leaves an ambient transaction on the opening thread, which the
            // service's later SQLite connections on this thread would enlist in (and lock on).
            System.Transactions.Transaction.Current = null;
            return host;
        }
    }
}
