/*
 * Catalogs the S3 regions a backup location may name. Each region is a shared static instance that
 * pairs a region code (Value) with the backup location types it accepts. S3ServiceUrlBuilder.Build
 * finds a region by matching the location's Region text against Value in Regions, ignoring case.
 * It then asks IsHostSupported whether the location's S3Type is among the region's SupportedHost
 * keys before it composes the URL. A region declared as a field but left out of Regions cannot be
 * found by Build, and two entries with the same Value would make Build's Single lookup throw.
 */
using Lannoto.Contracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Providers.Deduplication.S3
{
    public class S3Region
    {
        /// <summary>
        /// Keys are the backup location types this region accepts. IsHostSupported reads only the
        /// keys; the string stored with each key is not consulted by the code in this document.
        /// </summary>
        public Dictionary<S3BackupLocation.S3BackupLocationType, string> SupportedHost { get; set; }
        /// <summary>
        /// Region code that Build compares case-insensitively with S3BackupLocation.Region and
        /// inserts verbatim between the URL prefix and the base domain, so it must stay unique
        /// across Regions.
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Appended by Build after the base domain; a null value appends nothing.
        /// </summary>
        public string ServiceSuffix { get; set; }
        /// <summary>
        /// Static readonly fixes only these references; the properties and the dictionary stay
        /// writable, so a change to one of these shared instances is seen by every later lookup.
        /// MinIO is the only entry keyed by the _MinIO type, which Build routes to the plain http
        /// prefix and the local host base.
        /// </summary>
        public static readonly S3Region MinIO = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType._MinIO, "" }
            },
            Value = ""
        };

        // US
        public static readonly S3Region USEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "US East (N. Virginia)" },
                { S3BackupLocation.S3BackupLocationType.Wasabi, "us-east-1" }
            },
            Value = "us-east-1"
        };

        public static readonly S3Region USEast2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "US East (Ohio)" },
                { S3BackupLocation.S3BackupLocationType.Wasabi, "us-east-2" }
            },
            Value = "us-east-2"
        };

        /// <summary>
        /// Accepted for AWS and Wasabi, so either type passes the IsHostSupported check in Build
        /// with region code us-west-1.
        /// </summary>
        public static readonly S3Region USWest1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "US West (N. California)" },
                { S3BackupLocation.S3BackupLocationType.Wasabi, "us-west-1" }
            },
            Value = "us-west-1"
        };

        // EU
        public static readonly S3Region EUCentral1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "EU (Frankfurt)" },
                { S3BackupLocation.S3BackupLocationType.Wasabi, "eu-central-1" }
            },
            Value = "eu-central-1"
        };

        public static readonly S3Region EUWest1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "EU (Ireland)" },
                { S3BackupLocation.S3BackupLocationType.Wasabi, "eu-west-1 (London)" }
            },
            Value = "eu-west-1"
        };

        public static readonly S3Region EUWest2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "EU (London)" },
                { S3BackupLocation.S3BackupLocationType.Wasabi, "eu-west-2 (Paris)" }
            },
            Value = "eu-west-2"
        };

        // Asia Pacific
        public static readonly S3Region APNorthEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Asia Pacific (Tokyo)" },
                { S3BackupLocation.S3BackupLocationType.Wasabi, "ap-northeast-1 (Tokyo)" }
            },
            Value = "ap-northeast-1"
        };
        public static readonly S3Region APNorthEast2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Asia Pacific (Seoul)" },
                { S3BackupLocation.S3BackupLocationType.Wasabi, "ap-northeast-2 (Osaka)" }
            },
            Value = "ap-northeast-2"
        };

        // Canada
        public static readonly S3Region CACentral1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Canada (Central)" },
                { S3BackupLocation.S3BackupLocationType.Wasabi, "ca-central-1 (Toronto)" }
            },
            Value = "ca-central-1"
        };

        // US new regions.
        public static readonly S3Region USCentral1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.Wasabi, "us-central-1" }
            },
            Value = "us-central-1"
        };

        // EU new regions.
        public static readonly S3Region EUCentral2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.Wasabi, "eu-central-2 (Frankfurt)" }
            },
            Value = "eu-central-2"
        };

        // New regions
        public static readonly S3Region USWest2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "US West (Oregon)" },
            },
            Value = "us-west-2"
        };
        /// <summary>
        /// AWS only: a Wasabi location naming ap-east-1 matches this entry but fails
        /// IsHostSupported, so Build throws NotSupportedException.
        /// </summary>
        public static readonly S3Region APEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Asia Pacific (Hong Kong)" },
            },
            Value = "ap-east-1"
        };
        public static readonly S3Region APSouth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Asia Pacific (Mumbai)" },
            },
            Value = "ap-south-1"
        };
        /// <summary>
        /// AWS-only entry; Build rejects any other location type with the host-region mismatch
        /// exception.
        /// </summary>
        public static readonly S3Region APNorthEast3 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Asia Pacific (Osaka-Local)" },
            },
            Value = "ap-northeast-3"
        };
        public static readonly S3Region APSouthEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Asia Pacific (Singapore)" },
            },
            Value = "ap-southeast-1"
        };
        /// <summary>
        /// AWS-only; ap-southeast-2 is the code Build places in the host name.
        /// </summary>
        public static readonly S3Region APSouthEast2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Asia Pacific (Sydney)" },
            },
            Value = "ap-southeast-2"
        };
        /// <summary>
        /// AWS-only; Wasabi locations that name eu-west-3 hit the host-region mismatch exception.
        /// </summary>
        public static readonly S3Region EUWest3 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "EU (Paris)" },
            },
            Value = "eu-west-3"
        };
        /// <summary>
        /// Only the AWS key is present, so IsHostSupported returns false for Wasabi and _MinIO.
        /// </summary>
        public static readonly S3Region EUNorth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "EU (Stockholm)" },
            },
            Value = "eu-north-1"
        };
        public static readonly S3Region EUSouth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "EU (Milan)" },
            },
            Value = "eu-south-1"
        };
        /// <summary>
        /// AWS-only; the display text is held only as a dictionary value and never reaches the URL,
        /// which uses sa-east-1.
        /// </summary>
        public static readonly S3Region SAEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "South America (São Paulo)" },
            },
            Value = "sa-east-1"
        };
        public static readonly S3Region MESouth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Middle East (Bahrain)" },
            },
            Value = "me-south-1"
        };
        /// <summary>
        /// AWS-only; it is declared above Regions, so it is already assigned when the list below is
        /// built.
        /// </summary>
        public static readonly S3Region AFSouth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocation.S3BackupLocationType, string>
            {
                { S3BackupLocation.S3BackupLocationType.AWS, "Africa (Cape Town)" },
            },
            Value = "af-south-1"
        };

        /// <summary>
        /// Static initializers run in textual order, so this list must stay below every field it
        /// names; a field declared after it would be added as null. Build searches only this list,
        /// and Single requires exactly one match, so each Value here must be distinct, as the 24
        /// current codes are.
        /// </summary>
        public static readonly List<S3Region> Regions = new List<S3Region>
        {
            MinIO,
            USEast1,
            USEast2,
            USWest1,
            USWest2,
            USCentral1,
            EUCentral1,
            EUCentral2,
            EUNorth1,
            EUSouth1,
            EUWest1,
            EUWest2,
            EUWest3,
            APEast1,
            APNorthEast1,
            APNorthEast2,
            APNorthEast3,
            APSouth1,
            APSouthEast1,
            APSouthEast2,
            CACentral1,
            SAEast1,
            MESouth1,
            AFSouth1
        };

        /// <summary>
        /// Answers whether this region accepts the given backup location type, by key lookup alone;
        /// Build throws NotSupportedException when this returns false.
        /// </summary>
        public bool IsHostSupported(S3BackupLocation.S3BackupLocationType host)
        {
            // An instance created without SupportedHost leaves it null, which makes this call
            // throw rather than return false.
            return SupportedHost.ContainsKey(host);
        }
    }
}
