using Lannoto.Common.Tracing;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.PhysicalBackup.Providers.Security
{
    /// <summary>
    /// Installs process-wide TLS settings and the certificate callback, and checks remote
    /// certificates against the allowed IssuedTo names from the settings.
    /// </summary>
    public class CommunicationSecurityProvider : ICommunicationSecurityProvider
    {
        private readonly ICommunicationSecuritySettings commsSecuritySettings;

        public CommunicationSecurityProvider(ICommunicationSecuritySettings commsSecuritySettings)
        {
            this.commsSecuritySettings = commsSecuritySettings ?? throw new ArgumentNullException(nameof(commsSecuritySettings));
        }

        /// <summary>
        /// Uses += so callbacks already registered remain in the chain; calling this twice
        /// registers the handler twice. A failure is traced and swallowed, so the caller is not
        /// told.
        /// </summary>
        public void EnforceRemoteCertificateValidation()
        {
            Tracer.Info(@"Enforcing Remote Certificate Validation", this);
            try
            {
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            }
            catch (Exception ex)
            {
                Tracer.Error(@"Failed to Enforce Remote Certificate Validation", ex, this);
            }
        }

        /// <summary>
        /// Replaces the whole protocol set for the process rather than adding TLS 1.2 to it. A
        /// failure is traced and not rethrown.
        /// </summary>
        public void EnforceTls12()
        {
            Tracer.Info(@"Enforcing Tls12", this);
            try
            {
                ServicePointManager.SecurityProtocol = GetTls12SecurityProtocolType();
            }
            catch (Exception ex)
            {
                Tracer.Error(@"Failed to Enforce TLS 1.2", ex, this);
            }
        }

        /// <summary>
        /// Gets the TLS 1.2 security protocol type
        /// </summary>
        /// <returns>The TLS 1.2 security protocol type</returns>
        public SecurityProtocolType GetTls12SecurityProtocolType()
        {
            try
            {
                SecurityProtocolType securityProtocolType = SecurityProtocolType.Tls12;

                // Throws if the running framework does not define the Tls12 value, so callers
                // never receive an undefined enum value.
                if (!Enum.IsDefined(typeof(SecurityProtocolType), securityProtocolType))
                {
                    throw new Exception("ERR_COMMUNICATIONSECURITYPROVIDER_001");
                }

                return securityProtocolType;
            }
            catch (Exception ex)
            {
                Tracer.Error(@"Failed to Define TLS 1.2 Security Protocol Type", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Gets the TLS 1.2 SSL protocol type
        /// </summary>
        /// <returns>The TLS 1.2 SSL protocol type</returns>
        public SslProtocols GetTls12SslProtocolType()
        {
            try
            {
                SslProtocols sslProtocols = SslProtocols.Tls12;

                // Same guard as for SecurityProtocolType, applied to the SslProtocols enum.
                if (!Enum.IsDefined(typeof(SslProtocols), sslProtocols))
                {
                    throw new Exception("ERR_COMMUNICATIONSECURITYPROVIDER_002");
                }

                return sslProtocols;
            }
            catch (Exception ex)
            {
                Tracer.Error(@"Failed to Define TLS 1.2 SSL Protocol Type", ex, this);
                throw;
            }
        }


        /// <summary>
        /// SslStream senders are checked against the socket allowlist. HttpWebRequest senders use a
        /// per-host allowlist when one matches, and otherwise fall back to plain policy-error
        /// checking, as do all other senders. Any exception counts as rejection.
        /// </summary>
        public bool ValidateRemoteCertificate(object sender, X509Certificate x509Certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            try
            {
                if (sender is SslStream sslStream)
                {
                    return PerformCertificateChecks(x509Certificate, chain, sslPolicyErrors, commsSecuritySettings.SecureSocketsWhitelistedIssuedTo);
                }
                else if (sender is HttpWebRequest httpRequest)
                {
                    // Matches on the host suffix, ignoring case, and takes the first matching
                    // entry, so entry order matters when suffixes overlap.
                    var hostDomainWhitelisting = commsSecuritySettings?.HostDomainWhitelistings?.FirstOrDefault(x => httpRequest.Host.EndsWith(x.HostDomain, StringComparison.OrdinalIgnoreCase));
                    if (hostDomainWhitelisting is null)
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    }
                    else
                    {
                        return PerformCertificateChecks(x509Certificate, chain, sslPolicyErrors, hostDomainWhitelisting.WhitelistedIssuedTo);
                    }
                }

                return sslPolicyErrors == SslPolicyErrors.None;
            }
            catch (Exception ex)
            {
                Tracer.Error(@"An unexpected error occurred while attempting to verify the remote certificate.", ex, this);
                return false;
            }
        }

        /// <summary>
        /// A certificate passes only when the chain is present, there are no policy errors, and the
        /// simple name ends with one of the allowed entries. An empty allowlist rejects every
        /// certificate.
        /// </summary>
        private bool PerformCertificateChecks(X509Certificate x509Certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, System.Collections.Generic.List<string> issuedToWhiteListings)
        {
            var serverCertificate = new X509Certificate2(x509Certificate);
            try
            {
                if (serverCertificate is null || chain is null)
                {
                    Tracer.Error("The remote certificate validation failed because either the remote certificate or the certificate chain is null", this);
                    return false;
                }

                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    Tracer.Error("The certificate chain has one or more ssl policy errors: " + sslPolicyErrors.ToString() + ".", this);

                    return false;
                }

                // Uses the subject simple name, not the issuer, which is why the false flag is
                // passed.
                var issuedTo = serverCertificate.GetNameInfo(X509NameType.SimpleName, false);
                if (issuedTo.Length == 0)
                {
                    Tracer.Error($"The remote certificate did not have an IssuedTo property set", this);

                    return false;
                }

                // This is a suffix match without a dot boundary, so an entry of "b.com" also
                // accepts "ab.com".
                if (!issuedToWhiteListings.Any(x => issuedTo.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                {
                    Tracer.Error($"The certificate IssuedTo property '{issuedTo}' did not match any of the {issuedToWhiteListings.Count} white listed domains", this);

                    return false;
                }

                return true;
            }
            finally
            {
                serverCertificate.Dispose();
            }
        }
    }
}
