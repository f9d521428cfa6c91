/*
 * Supplies TLS 1.2 as both a SecurityProtocolType for ServicePointManager and an SslProtocols
 * value for SslStream, enforces TLS 1.2 and certificate checks, and offers a validator matching
 * RemoteCertificateValidationCallback.
 */
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces.Security
{
    public interface ICommunicationSecurityProvider
    {
        SecurityProtocolType GetTls12SecurityProtocolType();
        SslProtocols GetTls12SslProtocolType();
        void EnforceTls12();
        void EnforceRemoteCertificateValidation();
        bool ValidateRemoteCertificate(object sender, X509Certificate x509Certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
    }
}
