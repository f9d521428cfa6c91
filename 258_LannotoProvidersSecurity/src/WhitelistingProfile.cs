/*
 * Fixed issued-to allow lists, matched by case-insensitive suffix: the per-host lists serve
 * HttpWebRequest senders and are picked by request host suffix, while the shared list serves
 * SslStream senders.
 */
using WelleRix.Sdk.Contracts.Data.Settings;
using System.Collections.Generic;

namespace Lannoto.Providers.Security
{
    public static class WhitelistingProfile
    {
        /// <summary>
        /// The first entry whose HostDomain ends the request host wins; hosts matching none skip
        /// name checks and pass on SslPolicyErrors.None alone.
        /// </summary>
        public static readonly List<HostDomainWhitelisting> HostDomainWhitelistings = new List<HostDomainWhitelisting>
        {
            new HostDomainWhitelisting
            {
                HostDomain = "lannoto.com", 
                WhitelistedIssuedTo = new List<string>
                {
                    "lannoto.com"
                }
            },
            new HostDomainWhitelisting
            {
                HostDomain = "proofpoint.com",
                WhitelistedIssuedTo = new List<string>
                {
                    "cp.proofpoint.com"
                }
            }
        };

        /// <summary>
        /// Holds the same names as both per-host lists combined.
        /// </summary>
        public static readonly List<string> SecureSocketsWhitelistedIssuedTo = new List<string> { "lannoto.com", "cp.proofpoint.com" };
    }
}
