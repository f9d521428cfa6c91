using System.Collections.Generic;
using System.Configuration;
using WelleRix.Sdk.Contracts.Data.Settings;
using WelleRix.Sdk.Contracts.Interfaces.Settings;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Helpers
{
    public class CmcSdkSettings : ICmcSdkSettings
    {
        #region Constructor

        public CmcSdkSettings(string workingFolder)
        {
            // Stored as given, with no null or existence check.
            WorkingFolder = workingFolder;
            HostDomainWhitelistings = new List<HostDomainWhitelisting>
            {
                new HostDomainWhitelisting
                {
                    // The host and the allowed certificate subject are the same domain, so a
                    // connection to lannoto.com is accepted only when the presented certificate
                    // was issued to lannoto.com.
                    HostDomain = "lannoto.com",
                    WhitelistedIssuedTo = new List<string>
                    {
                        "lannoto.com"
                    }
                }
            };
            // Secure socket connections use a separate list from the per-host entries; changing
            // the domain above does not change this one.
            SecureSocketsWhitelistedIssuedTo = new List<string> { "lannoto.com" };
        }

        #endregion

        #region Implementation of ICmcSdkSettings

        /// <inheritdoc />
        public string WorkingFolder { get; }

        /// <inheritdoc />
        public List<HostDomainWhitelisting> HostDomainWhitelistings { get; }

        /// <inheritdoc />
        public List<string> SecureSocketsWhitelistedIssuedTo { get; }

        // Asked for by the console SDK: the platform's address and keys come from the service's settings.
        public CmcApiKeys CmcApiKeys => new CmcApiKeys(ConfigurationManager.AppSettings["CmcPlatformApiKey"] ?? "", ConfigurationManager.AppSettings["CmcProductApiKey"] ?? "");

        public string PlatformApiUrl => ConfigurationManager.AppSettings["CmcPlatformApiUrl"] ?? "https://platform.lannoto.example";

        public bool EnableMachineEncryption => true;

        public int? SignalerPortOverride => null;

        #endregion
    }
}
