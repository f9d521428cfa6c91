/*
 * Exposes read-only security settings: a working folder, HostDomainWhitelisting entries and
 * SecureSocketsWhitelistedIssuedTo strings.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces.Security
{
    public interface ICommunicationSecuritySettings
    {
        string WorkingFolder { get; }
        List<HostDomainWhitelisting> HostDomainWhitelistings { get; }
        List<string> SecureSocketsWhitelistedIssuedTo { get; }
    }
}
