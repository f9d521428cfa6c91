/*
 * Composes the S3 service endpoint for a backup location from a scheme prefix chosen by location
 * type, the region code, and a base domain chosen by the same type, followed by any region suffix.
 */
using Lannoto.Contracts.Data.Config;
using System;
using System.Linq;
using System.Text;

namespace Lannoto.Providers.Deduplication.S3
{
    public static class S3ServiceUrlBuilder
    {
        public const string SecureServiceUrlPrefix = "https://s3.";
        public const string LocalServiceUrlPrefix = "http://";
        public const string AWSServiceBaseUrl = ".amazonaws.com";
        public const string WasabiServiceBaseUrl = ".wasabisys.com";
        public const string LocalhostBaseUrl = "127.0.0.1:9000";

        public static string Build(S3BackupLocation backupLocation)
        {
            var regionValue = backupLocation.Region;
            // Single throws InvalidOperationException when no entry in S3Region.Regions has this
            // code; matching ignores case, so US-EAST-1 finds us-east-1.
            var region = S3Region.Regions.Single(reg => reg.Value.Equals(regionValue, StringComparison.InvariantCultureIgnoreCase));
            var host = backupLocation.S3Type;
            if (!region.IsHostSupported(host))
            {
                throw new NotSupportedException("Host - Region mismatch.");
            }

            StringBuilder url = new StringBuilder();
            string prefix = GetPrefix(host);
            url.Append(prefix);
            url.Append(region.Value);
            string baseUrl = GetBaseUrl(host);
            url.Append(baseUrl);
            url.Append(region.ServiceSuffix ?? "");
            return url.ToString();
        }

        private static string GetPrefix(S3BackupLocation.S3BackupLocationType host)
        {
            switch (host)
            {
                case S3BackupLocation.S3BackupLocationType.AWS:
                case S3BackupLocation.S3BackupLocationType.Wasabi:
                    return SecureServiceUrlPrefix;
                // Any type other than AWS and Wasabi, such as _MinIO, gets plain http with no s3.
                // label.
                default:
                    return LocalServiceUrlPrefix;
            }
        }

        private static string GetBaseUrl(S3BackupLocation.S3BackupLocationType host)
        {
            switch (host)
            {
                case S3BackupLocation.S3BackupLocationType.AWS:
                    return AWSServiceBaseUrl;
                case S3BackupLocation.S3BackupLocationType.Wasabi:
                    return WasabiServiceBaseUrl;
                // All other types point at the local endpoint on port 9000.
                default:
                    return LocalhostBaseUrl;
            }
        }
    }
}
