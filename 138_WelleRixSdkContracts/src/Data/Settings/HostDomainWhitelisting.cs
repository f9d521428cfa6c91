/*
 * Host domain paired with a list of whitelisted issued-to strings.
 */
using System.Collections.Generic;

namespace WelleRix.Sdk.Contracts.Data.Settings
{
    public class HostDomainWhitelisting
    {
        public string HostDomain;
        public List<string> WhitelistedIssuedTo;
    }
}
