/*
 * Supplies the console SDK's settings, using fixed values or values read from the service's
 * appSettings: the working folder, the host and certificate whitelists, the API keys and the
 * platform URL. Each list property builds a new list on every read, so a caller that changes the
 * list it got does not affect later reads.
 */
using System.Collections.Generic;
using System.Configuration;
using WelleRix.Sdk.Contracts.Data.Settings;
using WelleRix.Sdk.Contracts.Interfaces.Settings;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Helpers
{
    public class CmcCommunicationSecuritySettings : ICmcSdkSettings
    {
        public string WorkingFolder
        {
            get { return PhysicalBackup.Common.Paths.GetCloudSDKDir(); }
        }

        public List<HostDomainWhitelisting> HostDomainWhitelistings => new List<HostDomainWhitelisting>
        {
            new HostDomainWhitelisting
            {
                HostDomain = "lannoto.example",
                WhitelistedIssuedTo = new List<string>
                {
                    "lannoto.example"
                }
            }
        };

        public List<string> SecureSocketsWhitelistedIssuedTo => new List<string> { "lannoto.example" };

        // Asked for by the console SDK: the platform's address and keys come from the service's settings.
        public CmcApiKeys CmcApiKeys => new CmcApiKeys(ConfigurationManager.AppSettings["CmcPlatformApiKey"] ?? "", ConfigurationManager.AppSettings["CmcProductApiKey"] ?? "");

        /// <summary>
        /// Falls back to the fixed platform address only when the CmcPlatformApiUrl key is absent.
        /// An empty value in the config is returned as it is.
        /// </summary>
        public string PlatformApiUrl => ConfigurationManager.AppSettings["CmcPlatformApiUrl"] ?? "https://platform.lannoto.example";

        public bool EnableMachineEncryption => true;

        public int? SignalerPortOverride => null;
    }
}
