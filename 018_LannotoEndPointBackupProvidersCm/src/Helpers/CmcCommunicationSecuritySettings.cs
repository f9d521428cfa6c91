/*
 * Supplies the SDK's communication and security settings: a working folder from Paths and a single
 * whitelisted host domain used for both HTTP and secure-socket certificate checks. It also
 * provides API keys and the platform URL from app settings, turns machine encryption on and gives
 * no signaler port override. Every getter builds its value on each access, so the whitelist lists
 * are new objects each time and configuration is re-read on every call.
 */
using System.Collections.Generic;
using System.Configuration;

using Lannoto.EndPointBackup.Common;
using WelleRix.Sdk.Contracts.Data.Settings;
using WelleRix.Sdk.Contracts.Interfaces.Settings;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Helpers
{
    public class CmcCommunicationSecuritySettings : ICmcSdkSettings
    {
        public string WorkingFolder
        {
            get
            {
                return Paths.GetCloudSDKDir();
            }
        }

        public List<HostDomainWhitelisting> HostDomainWhitelistings
        {
            get
            {
                return new List<HostDomainWhitelisting>
                {
                    new HostDomainWhitelisting
                    {
                        HostDomain = "lannoto.com",
                        WhitelistedIssuedTo = new List<string>{"lannoto.com"}
                    }
                };
            }
        }

        public List<string> SecureSocketsWhitelistedIssuedTo
        {
            get
            {
                return new List<string> { "lannoto.com" }; 
            }
        }

        // Asked for by the console SDK: the platform's address and keys come from the service's settings.
        public CmcApiKeys CmcApiKeys => new CmcApiKeys(ConfigurationManager.AppSettings["CmcPlatformApiKey"] ?? "", ConfigurationManager.AppSettings["CmcProductApiKey"] ?? "");

        /// <summary>
        /// A missing CmcPlatformApiUrl setting falls back to the built-in default URL, whereas
        /// missing API keys become empty strings.
        /// </summary>
        public string PlatformApiUrl => ConfigurationManager.AppSettings["CmcPlatformApiUrl"] ?? "https://platform.lannoto.example";

        public bool EnableMachineEncryption => true;

        public int? SignalerPortOverride => null;
    }
}
