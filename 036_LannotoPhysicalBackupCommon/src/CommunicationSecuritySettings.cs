using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;

namespace Lannoto.PhysicalBackup.Common
{
    /// <summary>
    /// The service's own connections trust the vendor's hosts only with certificates issued to
    /// the vendor; other hosts get the plain certificate checks.
    /// </summary>
    public class CommunicationSecuritySettings : ICommunicationSecuritySettings
    {
        public string WorkingFolder => Paths.GetBaseDir();

        public List<HostDomainWhitelisting> HostDomainWhitelistings => new List<HostDomainWhitelisting>
        {
            new HostDomainWhitelisting { HostDomain = "lannoto.example", WhitelistedIssuedTo = new List<string> { "lannoto.example" } }
        };

        public List<string> SecureSocketsWhitelistedIssuedTo => new List<string> { "lannoto.example" };
    }
}
