/*
 * Builds the S3 service endpoint URL for a backup location. Backblaze locations return early with
 * the endpoint that BackblazeHelper derives from the location's access key and secret. Every other
 * location has its region looked up and checked against the host type. The URL is then assembled
 * from GetPrefix, the region value for HTTPS hosts, GetBaseUrl and any region service suffix.
 */
using System;
using System.Linq;
using System.Text;
using Lannoto.Providers.SblStore.Utilities;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Store.Foundation.Providers.S3.Helpers;

namespace Lannoto.Providers.SblStore.Utilities
{
    /// <summary>
    /// Utility class which helps create service URL based on region and host information.
    /// </summary>
    public static class S3ServiceUrlBuilder
    {
        /// <summary>Secure HTTPS service endpoint URL prefix.</summary>
        public const string SecureServiceUrlPrefix = "https://s3.";

        /// <summary>Non-secure HTTP service endpoint URL prefix.</summary>
        public const string LocalServiceUrlPrefix = "http://";

        /// <summary>AWS service endpoint base url.</summary>
        public const string AWSServiceBaseUrl = ".amazonaws.com";

        /// <summary>Wasabi service endpoint base url.</summary>
        public const string WasabiServiceBaseUrl = ".wasabisys.com";

        /// <summary>Backblaze service endpoint base url.</summary>
        public const string BackBlazeServiceBaseUrl = ".backblazeb2.com";

        /// <summary>Localhost service endpoint base url.</summary>
        public const string LocalhostBaseUrl = "127.0.0.1:9000";

        public static string Build(S3BackupLocation backupLocation)
        {
            // Backblaze returns here, so the Backblaze cases in GetPrefix and GetBaseUrl cannot be
            // reached through Build.
            if (backupLocation.S3Type == S3BackupLocationType.BackBlaze)
            {
                return BackblazeHelper.GetEndPointUrl(backupLocation.Credential.AccessKey, backupLocation.Credential.SecretAccessKey);
            }

            // The match ignores case under invariant culture; Single throws
            // InvalidOperationException if no region matches or if more than one does.
            var region = S3Region.Regions.Single(reg => reg.Value.Equals(backupLocation.Region, StringComparison.InvariantCultureIgnoreCase));
            var host = backupLocation.S3Type;
            if (!region.IsHostSupported(host))
            {
                throw new NotSupportedException("Host - Region mismatch.");
            }

            var serviceUrl = new StringBuilder();
            var prefix = GetPrefix(host);
            serviceUrl.Append(prefix);
            if (prefix == SecureServiceUrlPrefix)
            {
                serviceUrl.Append(region.Value);
            }
            var baseUrl = GetBaseUrl(host);
            serviceUrl.Append(baseUrl);
            // A null suffix adds nothing.
            serviceUrl.Append(region.ServiceSuffix ?? "");

            return serviceUrl.ToString();
        }

        private static string GetPrefix(S3BackupLocationType host)
        {
            switch (host)
            {
                case S3BackupLocationType.AWS:
                case S3BackupLocationType.Wasabi:
                    return SecureServiceUrlPrefix;
                case S3BackupLocationType.BackBlaze:
                    throw BackblazeInvalidOperationException();
                default:
                    // Any host type not listed above falls through to the plain HTTP prefix.
                    return LocalServiceUrlPrefix;
            }
        }

        private static string GetBaseUrl(S3BackupLocationType host)
        {
            switch (host)
            {
                case S3BackupLocationType.Wasabi:
                    return WasabiServiceBaseUrl;
                case S3BackupLocationType.AWS:
                    return AWSServiceBaseUrl;
                case S3BackupLocationType.BackBlaze:
                    throw BackblazeInvalidOperationException();
                default:
                    // Any host type not listed above maps to the localhost address and port.
                    return LocalhostBaseUrl;
            }
        }

        /// <summary>
        /// The exception is only created here; each caller throws it.
        /// </summary>
        private static InvalidOperationException BackblazeInvalidOperationException()
        {
            return new InvalidOperationException("For Backblaze we get it directly from authorization call");
        }
    }
}
