/*
 * Declares a contract for turning on and performing remote certificate validation.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Contracts.Interfaces.Security
{
	public interface ICommunicationSecurityProvider
	{
		void EnforceRemoteCertificateValidation();
		/// <summary>
		/// Matches the RemoteCertificateValidationCallback delegate signature, so it can be passed
		/// as that callback.
		/// </summary>
		bool ValidateRemoteCertificate(object sender, X509Certificate x509Certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
	}
}
