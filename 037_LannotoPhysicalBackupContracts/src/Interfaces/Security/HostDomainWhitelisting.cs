/*
 * Pairs a host domain with its allowed issued-to names; both are public fields and start null.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces.Security
{
    public class HostDomainWhitelisting
    {
        public string HostDomain;
        public List<string> WhitelistedIssuedTo;
    }
}
