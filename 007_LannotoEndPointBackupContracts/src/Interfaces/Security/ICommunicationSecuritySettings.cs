using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Interfaces.Security
{
    /// <summary>
    /// Helper interface for accessing common communication security settings.
    /// </summary>
    public interface ICommunicationSecuritySettings
    {
        /// <summary>
        /// A Folder where the working data will be stored
        /// For applications with dynamic switching between to variable paths, the value should
        /// be managed with a StateSingleton
        /// </summary>
        string WorkingFolder { get; }

        /// <summary>
        /// A list of rules to whitelist host domains who's x509 certificate validation errors should be ignored
        /// e.g. a rule for a socket host domain and "sni.cloudflaressl.com" allows usage of cloudflaressl
        /// assigned certificates for that host's subdomains
        /// </summary>
        List<HostDomainWhitelisting> HostDomainWhitelistings { get; }

        /// <summary>
        /// A whitelist of x509 certificate attribute "Subject = CN" whose certificate validation
        /// errors should be ignored
        /// e.g. "sni.cloudflaressl.com" allows configured host domains to use cloudflaressl
        /// </summary>
        List<string> SecureSocketsWhitelistedIssuedTo { get; }
    }
}
