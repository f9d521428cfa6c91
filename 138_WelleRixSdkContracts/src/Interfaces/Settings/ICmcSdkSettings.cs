/*
 * Exposes read-only SDK settings: API keys, platform URL, working folder, a machine encryption
 * switch and an optional signaler port override. It also holds whitelists of certificate issued-to
 * names and host domains.
 */
using System.Collections.Generic;
using WelleRix.Sdk.Contracts.Data.Settings;

namespace WelleRix.Sdk.Contracts.Interfaces.Settings
{
    public interface ICmcSdkSettings
    {
        CmcApiKeys CmcApiKeys { get; }
        string PlatformApiUrl { get; }
        string WorkingFolder { get; }
        bool EnableMachineEncryption { get; }
        int? SignalerPortOverride { get; }
        List<string> SecureSocketsWhitelistedIssuedTo { get; }
        List<HostDomainWhitelisting> HostDomainWhitelistings { get; }
    }
}
