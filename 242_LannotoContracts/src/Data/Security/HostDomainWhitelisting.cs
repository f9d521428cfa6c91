/*
 * Holds a host domain and the issued-to names whitelisted for it.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Data.Security
{
    public class HostDomainWhitelisting
    {
        public string HostDomain;
        public List<string> WhitelistedIssuedTo;
    }
}
