/*
 * Values that can replace built-in configuration: a URL and API key each for license activation,
 * update checks and support statistics, plus a public key, a product version and a license for
 * activation.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Overrides
{
    public class ConfigurationOverride
    {
        public string UrlActivateLicense { get; set; }

        public string XApiKeyActivateLicense { get; set; }

        public string UrlCheckForUpdate { get; set; }

        public string XApiKeyCheckForUpdate { get; set; }

        public string PublicKey { get; set; }

        public string ProductVersion { get; set; }

        public string LicenseForActivation { get; set; }

        public string UrlSupportStatistics { get; set; }

        public string XApiKeySupportStatistics { get; set; }
    }
}
