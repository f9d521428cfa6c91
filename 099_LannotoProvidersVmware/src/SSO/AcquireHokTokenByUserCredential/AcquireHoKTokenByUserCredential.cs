/*
 * Requests a holder-of-key SAML 2.0 token from an SSO token service by user name and password, and
 * returns the token XML for the vSphere login. The method picks a signing certificate and stores
 * it through SamlTokenHelper.UseCertificate. It then sends a WS-Trust 1.3 Issue request over
 * HTTPS, with the credentials carried in the message and the token bound to that certificate's
 * public key. The certificate is stored before the request goes out, so a later login reads the
 * same key from SamlTokenHelper.GetCertificate.
 */
using System;
using System.IdentityModel.Protocols.WSTrust;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Security;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Vmware.SSO.AcquireHokTokenByUserCredential
{
    /// <summary>
    /// Asks the SSO token service (WS-Trust 1.3) for a holder-of-key SAML token for a user name and
    /// password. The key is the given certificate (or the default one of SamlTokenHelper), which
    /// SamlTokenHelper then keeps for the login that presents the token.
    /// </summary>
    public static class AcquireHoKTokenByUserCredential
    {
        /// <summary>
        /// Used as the requested token type, and as the fallback type when the response does not
        /// name one.
        /// </summary>
        private const string Saml2TokenType = "urn:oasis:names:tc:SAML:2.0:assertion";

        /// <summary>
        /// Throws ArgumentNullException when stsUrl is null or empty; the returned object holds the
        /// raw assertion element, not a parsed token.
        /// </summary>
        public static vmware.sso.RequestSecurityTokenResponseType GetToken(string stsUrl, string username, string password, string certificatePath, string certificatePrivateKeyPassword, bool useDefaultCertificate, ILogProvider logProvider)
        {
            if (string.IsNullOrEmpty(stsUrl))
                throw new ArgumentNullException(nameof(stsUrl));

            // The default certificate is used when the flag is set or no path is given; otherwise
            // the file is loaded with its password, and Exportable lets its private key be
            // exported later.
            var signingCertificate = useDefaultCertificate || string.IsNullOrEmpty(certificatePath)
                ? SamlTokenHelper.GetCertificate()
                : new X509Certificate2(certificatePath, certificatePrivateKeyPassword, X509KeyStorageFlags.Exportable);
            // Stored before the request is sent, so it stays the kept certificate even if the
            // request then fails.
            SamlTokenHelper.UseCertificate(signingCertificate);

            // The ?wsdl suffix names the service description; requests go to the service itself.
            var address = stsUrl.EndsWith("?wsdl", StringComparison.OrdinalIgnoreCase) ? stsUrl.Substring(0, stsUrl.Length - 5) : stsUrl;
            // HTTPS protects the transport while the user name and password travel in the SOAP
            // security header.
            var binding = new WS2007HttpBinding(SecurityMode.TransportWithMessageCredential);
            binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            // No secure conversation session is set up, so each request carries the user name
            // credentials itself.
            binding.Security.Message.EstablishSecurityContext = false;

            using (var factory = new WSTrustChannelFactory(binding, new EndpointAddress(address)))
            {
                factory.TrustVersion = TrustVersion.WSTrust13;
                factory.Credentials.UserName.UserName = username;
                factory.Credentials.UserName.Password = password;

                // An asymmetric key type with UseKey set to the certificate asks for a token bound
                // to that certificate's public key, which is what makes it holder-of-key.
                var request = new RequestSecurityToken(RequestTypes.Issue, KeyTypes.Asymmetric)
                {
                    TokenType = Saml2TokenType,
                    UseKey = new UseKey(new X509SecurityToken(signingCertificate)),
                    Lifetime = new Lifetime(DateTime.UtcNow, DateTime.UtcNow.AddMinutes(30))
                };

                logProvider?.Trace(logProvider.GetTypeMethodLabel(typeof(AcquireHoKTokenByUserCredential).ToString(), nameof(GetToken)), "Requesting holder-of-key token from " + address);
                var channel = factory.CreateChannel();
                // The cast yields null when the issued token is not a GenericXmlSecurityToken, and
                // then the next check throws, since only that type exposes the token XML.
                var token = channel.Issue(request, out RequestSecurityTokenResponse response) as GenericXmlSecurityToken;
                if (token == null)
                    throw new InvalidOperationException("SSO returned no token");

                return new vmware.sso.RequestSecurityTokenResponseType
                {
                    TokenType = response?.TokenType ?? Saml2TokenType,
                    RequestedSecurityToken = token.TokenXml
                };
            }
        }
    }
}
