/*
 * Configures process-wide HTTP security through ServicePointManager by pinning the security
 * protocol to TLS 1.2 and adding a remote certificate validation callback. The callback branches
 * on the sender's type. SslStream connections are checked against one global IssuedTo suffix list,
 * HttpWebRequest connections against a per-host list found by host-domain suffix, and any other
 * sender only against the platform's policy result. Failures in the setup methods are logged and
 * rethrown, while the callback logs and rejects instead. The injected settings and log provider
 * are shared by every method.
 */
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Sdk.Contracts.Interfaces.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace WelleRix.Sdk.Provider.Security
{
    /// <summary>
    /// Provides All The Necessary Tools To Configure HTTP Communication Settings
    /// </summary>
    public class CommunicationSecurityProvider
        : ICommunicationSecurityProvider
    {
        /// <summary>
        /// Cmc SDK Settings
        /// </summary>
        private readonly ICmcSdkSettings cmcSdkSettings;

        /// <summary>
        /// Log Provider
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cmcSdkSettings">Cmc Sdk Settings</param>
        /// <param name="logProvider">Log Provider</param>
        public CommunicationSecurityProvider(
            ICmcSdkSettings cmcSdkSettings,
            ILogProvider logProvider
        )
        {
            // Both dependencies are used on every error path, so a null is rejected here rather
            // than surfacing later inside a catch block.
            this.cmcSdkSettings = cmcSdkSettings ?? throw new ArgumentNullException(nameof(cmcSdkSettings));
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
        }

        /// <summary>
        /// Gets The Tls 1.2 Security Protocol Type
        /// </summary>
        /// <returns>The TLS 1.2 Security Protocol Type</returns>
        public SecurityProtocolType GetTls12SecurityProtocolType()
        {
            try
            {
                var securityProtocolType = SecurityProtocolType.Tls12;

                // The value is returned only if the running framework's enum defines it; otherwise
                // the coded exception below is thrown, logged by the catch and rethrown.
                if (Enum.IsDefined(typeof(SecurityProtocolType), securityProtocolType))
                {
                    return securityProtocolType;
                }

                throw new Exception("ERR_COMMUNICATIONSECURITYPROVIDER_001");
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    exception,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Failed to Define TLS 1.2 Security Protocol Type"
                );
                // A bare throw rethrows the caught exception with its original stack trace after
                // logging.
                throw;
            }
        }

        /// <summary>
        /// Gets The Tls 1.2 Ssl Protocol Type
        /// </summary>
        /// <returns>The Tls 1.2 Ssl Protocol Type</returns>
        public SslProtocols GetTls12SslProtocolType()
        {
            try
            {
                var sslProtocolType = SslProtocols.Tls12;

                // Same pattern as the security protocol getter, but for SslStream-style APIs; this
                // class only returns the value and never applies it itself.
                if (Enum.IsDefined(typeof(SslProtocols), sslProtocolType))
                {
                    return sslProtocolType;
                }

                throw new Exception("ERR_COMMUNICATIONSECURITYPROVIDER_002");
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    exception,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Failed to Define TLS 1.2 SSL Protocol Type"
                );
                throw;
            }
        }

        /// <summary>
        /// Enforces TLS 1.2
        /// </summary>
        public void EnforceTls12()
        {
            try
            {
                // This is an assignment, not a bitwise OR, so TLS 1.2 replaces whatever protocol
                // set was allowed before, process-wide.
                ServicePointManager.SecurityProtocol = GetTls12SecurityProtocolType();
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    exception,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Failed to Enforce TLS 1.2"
                );
                throw;
            }
        }

        /// <summary>
        /// Performs Certificate Checks
        /// </summary>
        /// <param name="x509Certificate">X509 Certificate</param>
        /// <param name="chain">Certificate Chain</param>
        /// <param name="sslPolicyErrors">SSL Policy Errors</param>
        /// <param name="issuedToWhiteListings">Issued To Whitelistings</param>
        /// <returns>True If All Checks Pass, False Otherwise</returns>
        private bool PerformCertificateChecks(
            X509Certificate x509Certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors,
            List<string> issuedToWhiteListings
        )
        {
            // The certificate is wrapped before the try block so the finally block can dispose it
            // on every return path.
            var x509Certificate2 = new X509Certificate2(x509Certificate);
            try
            {

                if (x509Certificate2 == null || chain == null)
                {
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"The remote certificate validation failed because either the remote cerificate or the certificate chain is null"
                    );
                    return false;
                }

                // Any platform policy error rejects the certificate before the whitelist is
                // consulted, so the whitelist can only narrow acceptance and never overrides a
                // chain or name error.
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"The certificate chain has one or more ssl policy errors: {sslPolicyErrors.ToString()}."
                    );
                    return false;
                }

                // Reads the subject's simple name (false selects subject, not issuer), usually the
                // common name, for example "api.example.com".
                var issuedTo = x509Certificate2.GetNameInfo(X509NameType.SimpleName, false);

                if (issuedTo.Length == 0)
                {
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"The remote certificate did not have an IssuedTo property set"
                    );
                    return false;
                }

                // Ensures the certificate's IssuedTo name matches one of the whitelisted domains
                if (!issuedToWhiteListings.Any(x => issuedTo.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                {
                    // The match is a case-insensitive suffix test. With the list ["example.com"],
                    // the name "API.Example.com" passes and "example.org" fails. An empty list
                    // matches nothing, so every certificate is rejected.
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"The certificate IssuedTo property '{issuedTo}' did not match any of the {issuedToWhiteListings.Count} whitelisted domains"
                    );
                    return false;
                }
                return true;
            }
            finally
            {
                // Disposing here releases the wrapper whether the checks return true or false, or
                // throw.
                x509Certificate2.Dispose();
            }
        }

        /// <summary>
        /// Validates Remote Certificates
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="x509Certificate">X509 Certificate</param>
        /// <param name="chain">Certificate Chain</param>
        /// <param name="sslPolicyErrors">Ssl Policy Errors</param>
        /// <returns>True If Certificate Is Valid, False Otherwise</returns>
        public bool ValidateRemoteCertificate(
            object sender,
            X509Certificate x509Certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors
        )
        {
            try
            {
                // Pattern matching on the sender decides which whitelist, if any, applies to this
                // connection.
                switch (sender)
                {
                    case SslStream _:
                        // SslStream connections carry no host here, so the single global list from
                        // settings is used for every such connection.
                        return PerformCertificateChecks(
                            x509Certificate,
                            chain,
                            sslPolicyErrors,
                            cmcSdkSettings.SecureSocketsWhitelistedIssuedTo
                        );
                    case HttpWebRequest webRequest:
                        // The ?. turns a missing host list into null, which falls back to the
                        // plain policy check. The first entry whose HostDomain is a suffix of the
                        // request host wins, so list order matters: host "api.example.com" matches
                        // an entry "example.com".
                        var hostWhitelisting = cmcSdkSettings.HostDomainWhitelistings?.FirstOrDefault(x =>
                            webRequest.Host.EndsWith(x.HostDomain, StringComparison.OrdinalIgnoreCase)
                        );

                        // Hosts without a whitelist entry are accepted on the platform result
                        // alone; listed hosts must also pass the IssuedTo check.
                        return hostWhitelisting == null
                            ? sslPolicyErrors == SslPolicyErrors.None
                            : PerformCertificateChecks(
                                   x509Certificate,
                                   chain,
                                   sslPolicyErrors,
                                   hostWhitelisting.WhitelistedIssuedTo
                               );
                    default:
                        // Cannot perform whitelist checks so rely on the standard validation result
                        return sslPolicyErrors == SslPolicyErrors.None;
                }
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    exception,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "An unexpected error occurred while attempting to verify the remote certificate."
                );

                // Any exception during checking becomes a rejection, so an error in the checks
                // fails the connection instead of propagating out of the callback.
                return false;
            }
        }

        /// <summary>
        /// Enforces Remote Certificate Validation
        /// </summary>
        public void EnforceRemoteCertificateValidation()
        {
            try
            {
                // += appends to the static multicast delegate, so calling this twice registers the
                // handler twice. For a bool-returning multicast delegate, the last handler invoked
                // supplies the result.
                ServicePointManager.ServerCertificateValidationCallback +=
                    ValidateRemoteCertificate;
            }
            catch (Exception exception)
            {
                logProvider.Trace(
                    exception,
                    logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Failed to Enforce Remote Certificate Validation"
                );
                // Rethrown after logging so the caller learns that registration failed.
                throw;
            }
        }
    }
}
