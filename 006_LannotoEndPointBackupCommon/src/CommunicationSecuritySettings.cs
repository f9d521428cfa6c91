using System.Collections.Generic;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;

namespace Lannoto.EndPointBackup.Common
{
    /// <summary>
    /// The service's own connections trust the vendor's hosts only with certificates issued to the
    /// vendor (as the console client does); other hosts get the plain certificate checks.
    /// </summary>
    public class CommunicationSecuritySettings : ICommunicationSecuritySettings
    {
        public string WorkingFolder => Paths.GetBaseDir();

        public List<HostDomainWhitelisting> HostDomainWhitelistings => new List<HostDomainWhitelisting>
        {
            new HostDomainWhitelisting { HostDomain = "lannoto.com", WhitelistedIssuedTo = new List<string> { "lannoto.com" } }
        };

        public List<string> SecureSocketsWhitelistedIssuedTo => new List<string> { "lannoto.com" };
    }
}
