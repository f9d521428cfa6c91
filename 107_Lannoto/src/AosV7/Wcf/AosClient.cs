using Lannoto.AosV7.Wcf.Service;
using Lannoto.AosV7.Wcf.Service.Interfaces;
using Lannoto.Common.Tracing;
using Lannoto.Store.AosV7.Wcf;
using System.Security.Cryptography.X509Certificates;
using Lannoto.Store.AosV7.Wcf.Security;

namespace Lannoto.AosV7.Wcf
{
	public static class AosClient
	{
		static X509Certificate2 _certificate;

		public static X509Certificate2 Certificate
		{
			get
			{
				if (_certificate == null)
				{
					_certificate = CertificateGenerator.GenerateCertificate("AosClient");
				}

				return _certificate;
			}
		}

		public static SimpleWcfClient<IOffsiteServerRestService> Create(string host, int port, string username, string password)
		{
			return SimpleWcfClient.Create<IOffsiteServerRestService>(string.Empty, new[] { host }, null, port, Certificate, "LannotoAosControlCert", username, password);
		}
	}
}
