/*
 * SDK settings implementing ICmcSdkSettings: the working folder, API keys and platform URL are
 * required, while machine encryption defaults to true and the signaler port override to null.
 */
using System;
using System.Collections.Generic;

using WelleRix.Sdk.Contracts.Interfaces.Settings;

namespace WelleRix.Sdk.Contracts.Data.Settings
{
    public class CmcSdkSettings : ICmcSdkSettings
    {
        public CmcSdkSettings(
            string workingFolder,
            CmcApiKeys cmcApiKeys,
            string platformApiUrl,
            bool enableMachineEncryption = true,
            int? signalerPortOverride = null
        )
        {
            // Checks run in this order, not parameter order: with cmcApiKeys and workingFolder
            // both null, the exception names cmcApiKeys.
            CmcApiKeys = cmcApiKeys ?? throw new ArgumentNullException(nameof(cmcApiKeys));
            PlatformApiUrl = platformApiUrl ?? throw new ArgumentNullException(nameof(platformApiUrl));
            WorkingFolder = workingFolder ?? throw new ArgumentNullException(nameof(workingFolder));
            EnableMachineEncryption = enableMachineEncryption;
            SignalerPortOverride = signalerPortOverride;
        }

        public CmcApiKeys CmcApiKeys { get; private set; }

        public string PlatformApiUrl { get; private set; }

        public string WorkingFolder { get; private set; }

        public bool EnableMachineEncryption { get; private set; }

        public int? SignalerPortOverride { get; private set; }

        /// <summary>
        /// The two whitelist lists are settable and not created here, so they stay null until
        /// assigned.
        /// </summary>
        public List<string> SecureSocketsWhitelistedIssuedTo { get; set; }

        public List<HostDomainWhitelisting> HostDomainWhitelistings { get; set; }
    }
}
