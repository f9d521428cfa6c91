using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Lannoto.Providers.Vmware.SSO
{
    /// <summary>
    /// What the vSphere channels share for SSO: the SOAP 1.1 over HTTPS binding, the credentials
    /// set on a channel factory and the certificate that holds the key of a holder-of-key token.
    /// The certificate used to acquire a token is kept, so the login that presents the token signs
    /// with the same key.
    /// </summary>
    public static class SamlTokenHelper
    {
        private static readonly object certificateLock = new object();
        private static X509Certificate2 certificate;

        public static System.ServiceModel.Channels.Binding GetWcfBinding()
        {
            var encoding = new TextMessageEncodingBindingElement(MessageVersion.Soap11, System.Text.Encoding.UTF8);
            encoding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            encoding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            encoding.ReaderQuotas.MaxDepth = 64;

            var transport = new HttpsTransportBindingElement
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                AllowCookies = true
            };

            return new CustomBinding(encoding, transport)
            {
                SendTimeout = TimeSpan.FromMinutes(30),
                ReceiveTimeout = TimeSpan.FromMinutes(30)
            };
        }

        public static void SetCredentials(string username, string password, X509Certificate2 signingCertificate, ClientCredentials credentials)
        {
            if (credentials == null)
                throw new ArgumentNullException(nameof(credentials));

            if (!string.IsNullOrEmpty(username))
            {
                credentials.UserName.UserName = username;
                credentials.UserName.Password = password;
            }

            if (signingCertificate != null)
                credentials.ClientCertificate.Certificate = signingCertificate;
        }

        /// <summary>
        /// The certificate of the last token request; without one, a self-signed RSA certificate
        /// is made once and kept for the process.
        /// </summary>
        public static X509Certificate2 GetCertificate()
        {
            lock (certificateLock)
            {
                if (certificate == null)
                {
                    using (var rsa = RSA.Create(2048))
                    {
                        var request = new CertificateRequest("CN=Lannoto vSphere SSO", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        using (var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2)))
                        {
                            certificate = new X509Certificate2(created.Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.Exportable);
                        }
                    }
                }
                return certificate;
            }
        }

        public static void UseCertificate(X509Certificate2 signingCertificate)
        {
            lock (certificateLock)
            {
                certificate = signingCertificate;
            }
        }
    }
}
