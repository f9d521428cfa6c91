using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Providers.Security
{
    /// <summary>
    /// Validates server certificates for outgoing connections: SslStream connections and requests
    /// to listed host domains need an error-free certificate issued to an allowed name, everything
    /// else only needs no SSL policy errors.
    /// </summary>
    public class CommunicationSecurityProvider : ICommunicationSecurityProvider
    {
        private readonly ILogProvider logProvider;

        public CommunicationSecurityProvider(ILogProvider logProvider)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
        }

        private bool PerformCertificateChecks(X509Certificate x509Certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, List<string> issuedToWhiteListings)
        {
            var certificate = new X509Certificate2(x509Certificate);

            if (certificate == null || chain == null)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "The remote certificate validation failed because either the remote cerificate or the certificate chain is null");

                return false;
            }

            // Any policy error rejects the certificate, including a name mismatch or an untrusted
            // root, before the issued-to name is looked at.
            if ((int)sslPolicyErrors != 0)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"The certificate chain has one or more ssl policy errors: {sslPolicyErrors.ToString()}.");

                return false;
            }

            var issuedTo = certificate.GetNameInfo(X509NameType.SimpleName, false);

            // A certificate with no simple name is rejected, because an empty string would
            // otherwise be checked against the allowed list.
            if (issuedTo.Length == 0)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "The remote certificate did not have an IssuedTo property set");

                return false;
            }

            // This is a plain suffix match, so an allowed entry of "lannoto.com" also accepts any
            // name ending in that text.
            if (!issuedToWhiteListings.Any(x => issuedTo.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"The certificate IssuedTo property '{issuedTo}' did not match any of the {issuedToWhiteListings.Count} whitelisted domains");

                return false;
            }

            return true;
        }

        public bool ValidateRemoteCertificate(object sender, X509Certificate x509Certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                //If we are handling a SslStream this is a secure socket and security should be kept at the maximum possible value
                if(sender is SslStream)
                {
                    return this.PerformCertificateChecks(x509Certificate, chain, sslPolicyErrors, WhitelistingProfile.SecureSocketsWhitelistedIssuedTo);
                }

                //If we are handling an http web request the domains whitelisted issued to could be different from the host domain and we have to re-build
                //the white listing based on the host domain, which should NOT include subdomains. Please keep in mind that for security reasons we should keep 
                //the white listing to an absolute minimum.
                if (sender is HttpWebRequest request)
                {
                    // The first profile whose host domain ends the request host wins, so the order
                    // of the profile list decides which issued-to list applies.
                    var hostDomainWhitelisting = WhitelistingProfile.HostDomainWhitelistings.FirstOrDefault(x => request.Host.EndsWith(x.HostDomain, StringComparison.OrdinalIgnoreCase));
                    if (hostDomainWhitelisting == null)
                    {
                        // Hosts not covered by a profile fall back to standard validation.
                        return sslPolicyErrors == SslPolicyErrors.None;
                    }

                    return this.PerformCertificateChecks(x509Certificate, chain, sslPolicyErrors, hostDomainWhitelisting.WhitelistedIssuedTo);
                }

                return sslPolicyErrors == SslPolicyErrors.None;
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), exception);

                return false;
            }
        }

        public void EnforceRemoteCertificateValidation()
        {
            try
            {
                // Adds to the process-wide callback, so each call adds one more handler for every
                // connection in the process.
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            }
            catch(Exception exception)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), exception);

                throw;
            }
        }
    }
}
