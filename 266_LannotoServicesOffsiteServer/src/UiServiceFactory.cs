/*
 * Builds and opens a net.tcp WCF host for the UI service on the given address and port. It sets
 * unlimited throttling, Windows credentials at both transport and message level, a 20 MB message
 * limit and the UI service certificate. The host comes back already open, so callers only need to
 * Close it.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Lannoto.Base.Security;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;

namespace Lannoto.Services.OffsiteServer
{
	public static class UiServiceFactory
	{
		public static ServiceHost BuildService(IOffsiteServerUiService handlerClass, IOffsiteServerProviderFactory providerFactory, string handlerClassAddress, string listenOnAddress, string listenOnPort)
		{
			var serviceHost = new ServiceHost(handlerClass, new Uri("net.tcp://" + listenOnAddress + ":" + listenOnPort));

			var throttle = new ServiceThrottlingBehavior
			{
				MaxConcurrentSessions = Int32.MaxValue,
				MaxConcurrentInstances = Int32.MaxValue,
				MaxConcurrentCalls = Int32.MaxValue
			};

			serviceHost.Description.Behaviors.Add(throttle);

			var binding = new NetTcpBinding();
			binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
			binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
			binding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
			// 2 × 1024 × 1024 × 10 = 20,971,520 bytes; larger incoming messages are rejected by
			// the binding.
			binding.MaxReceivedMessageSize = 2L * 1024L * 1024L * 10L; //20 MB
			binding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
			// 2 × 1024 × 1024 = 2,097,152 elements is the limit for arrays read from a message.
			binding.ReaderQuotas.MaxArrayLength = 2 * 1024 * 1024; //2 MB..Only used for the serialization/deserialization of json requests

			serviceHost.AddServiceEndpoint(typeof(IOffsiteServerUiService), binding, handlerClassAddress);

			// The certificate must be set before Open, since message security needs a service
			// certificate when the host opens.
			serviceHost.Credentials.ServiceCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.OffsiteServerUiService, true);
			serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
			serviceHost.Credentials.ClientCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

			serviceHost.Open();
			return serviceHost;
		}
	}
}
