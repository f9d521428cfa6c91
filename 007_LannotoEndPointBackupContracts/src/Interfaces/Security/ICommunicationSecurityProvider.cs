/*
 * Declares operations that supply TLS 1.2 values for ServicePointManager and SslStream, enforce
 * TLS 1.2 and certificate checking, and validate remote certificates.
 */
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.EndPointBackup.Contracts.Interfaces.Security
{
    public interface ICommunicationSecurityProvider
    {
        SecurityProtocolType GetTls12SecurityProtocolType();
        SslProtocols GetTls12SslProtocolType();
        void EnforceTls12();
        void EnforceRemoteCertificateValidation();
        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature, so it can be assigned as that
        /// callback; returning true accepts the certificate.
        /// </summary>
        bool ValidateRemoteCertificate(object sender, X509Certificate x509Certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
    }
}
