using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace WelleRix.Sdk.Contracts.Interfaces.Security
{
    /// <summary>
    /// Provide methods for enforcing communication standards across the application when communicating using Https protocol (SSL/TLS).
    /// </summary>
    public interface ICommunicationSecurityProvider
    {
        /// <summary>
        /// Get currently used instance of SecurityProtocolType enum with only flag for TLS 1.2 enabled.
        /// </summary>
        /// <returns>SecurityProtocolType.</returns>
        SecurityProtocolType GetTls12SecurityProtocolType();

        /// <summary>
        /// Get currently used instance of SslProtocols enum with only flag for TLS 1.2 enabled.
        /// </summary>
        SslProtocols GetTls12SslProtocolType();

        /// <summary>
        /// Adjust the ServicePointManager's SecurityProtocol feature to ensure that always TLS1.2 is used.
        /// </summary>
        void EnforceTls12();

        /// <summary>
        /// Enforce check to use custom remote certificate validation (Lannoto code) instead of default validation logic.
        /// </summary>
        void EnforceRemoteCertificateValidation();

        /// <summary>
        /// Perform remote certificate validation for secure HTTPS connections.
        /// </summary>
        /// <param name="sender">Calling object.</param>
        /// <param name="x509Certificate">Remote X.509 certificate.</param>
        /// <param name="chain">Remote certificate chain.</param>
        /// <param name="sslPolicyErrors">The SslPolicyErrors for the remote certificate.</param>
        /// <returns><c>true</c> if SSL or TLS certificate is valid for remote party, or <c>false</c> otherwise.</returns>
        bool ValidateRemoteCertificate(object sender, X509Certificate x509Certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
    }
}
