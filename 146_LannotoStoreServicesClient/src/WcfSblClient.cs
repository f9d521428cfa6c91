/*
 * Extends WcfClient so that each constructor overload ends by attaching the same client
 * certificate and the error-tracing endpoint behavior. The certificate is fetched from
 * CertificateCache by a fixed name and set on the channel factory credentials. The shared
 * WcfTraceErrorsBehavior instance then adds a fault-logging message inspector to the endpoint.
 */
using Lannoto.Store.Utils;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Security;

namespace Lannoto.Store.Services.Client
{
	/// <summary>
	/// WCF client targeting the sblservices proxy service endpoint
	/// </summary>
	/// <typeparam name="T">The client WCF service channel</typeparam>
	public sealed class WcfSblClient<T> : WcfClient<T> where T : class
	{
		public WcfSblClient(string endpointConfigurationName) : base(endpointConfigurationName)
		{
			InitSblClient();
		}

		public WcfSblClient(string endpointConfigurationName, string host) : base(endpointConfigurationName, host)
		{
			InitSblClient();
		}

		public WcfSblClient(string endpointConfigurationName, EndpointAddress endpointAddress) : base(endpointConfigurationName, endpointAddress)
		{
			InitSblClient();
		}

		private void InitSblClient()
		{
			var cert = CertificateCache.Instance.GetCertificate("vellarel-vmb9-sbl3services");
			ChannelFactory.Credentials.ClientCertificate.Certificate = cert;

			// Attach behaviors
			var errorBehavior = WcfTraceErrorsBehavior.Instance;
			Endpoint.EndpointBehaviors.Add(errorBehavior);
		}
	}
}
