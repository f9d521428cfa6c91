/*
 * API key pair whose constructor rejects a null platform or product key with
 * ArgumentNullException; the keys are read-only from outside, and empty strings still pass.
 */
using System;

namespace WelleRix.Sdk.Contracts.Data.Settings
{
    public class CmcApiKeys
    {
        public CmcApiKeys(string platformApiKey, string productApiKey)
        {
            PlatformApiKey = platformApiKey ?? throw new ArgumentNullException(nameof(platformApiKey));
            ProductApiKey = productApiKey ?? throw new ArgumentNullException(nameof(productApiKey));
        }

        public string PlatformApiKey { get; private set; }

        public string ProductApiKey { get; private set; }
    }
}
