/*
 * Defines a fixed catalog of S3-compatible regions, each pairing a region code in Value with the
 * host types (MinIO, BackBlaze, AWS, Wasabi) allowed to use it. The static instances are built
 * once during type initialization and collected into Regions. S3ServiceUrlBuilder.Build searches
 * Regions by Value, ignoring case, and then checks the host type with IsHostSupported. Because
 * several host types can share one entry, a region code identifies only the location, and the host
 * type decides which provider's endpoint is built. The instances are shared and have public
 * setters, so a change to one is seen by every later lookup.
 */
using System.Collections.Generic;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.SblStore.Utilities
{
    /// <summary>
    /// Each instance is one catalog entry; the class does not override Equals, so two entries
    /// compare by reference rather than by Value.
    /// </summary>
    public class S3Region
    {
        /// <summary>
        /// Keys are the host types allowed in this region, and values are readable labels for that
        /// host's name of the region. IsHostSupported reads only the keys, so letting another host
        /// use a region means adding a key here.
        /// </summary>
        public Dictionary<S3BackupLocationType, string> SupportedHost { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Optional text Build appends after the base URL; no entry below sets it, so it stays null
        /// and Build appends an empty string in its place.
        /// </summary>
        public string ServiceSuffix { get; set; }

        /// <summary>
        /// Returns true when host is a key in SupportedHost, whatever its label. Throws
        /// NullReferenceException if SupportedHost has been set to null, which none of the entries
        /// below do.
        /// </summary>
        public bool IsHostSupported(S3BackupLocationType host)
        {
            return SupportedHost.ContainsKey(host);
        }
        
        /// <summary>
        /// MinIO is the only key here, so Build rejects any other host type that gives the region
        /// code local, throwing NotSupportedException.
        /// </summary>
        public static readonly S3Region MinIO = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.MinIO, "Local" },
            },
            Value = "local"
        };
        /// <summary>
        /// Build handles BackBlaze locations before any region lookup, so when Build reaches a
        /// BackBlaze-only entry like this one the host is something else and the call ends in
        /// NotSupportedException.
        /// </summary>
        public static readonly S3Region USWest001 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.BackBlaze, "US West Sacramento, California" },
            },
            Value = "us-west-001"
        };
        public static readonly S3Region USWest002 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.BackBlaze, "US West Stockton, California" },
            },
            Value = "us-west-002"
        };
        public static readonly S3Region USWest003 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.BackBlaze, "US West Phoenix, Arizona" },
            },
            Value = "us-west-004"
        };
        public static readonly S3Region EUCentral003 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.BackBlaze, "EU Central Amsterdam, Netherlands" },
            },
            Value = "eu-central-003"
        };
        public static readonly S3Region USEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "US East (N. Virginia)" },
                { S3BackupLocationType.Wasabi, "us-east-1" },
            },
            Value = "us-east-1",
        };
        public static readonly S3Region USEast2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "US East (Ohio)" },
                { S3BackupLocationType.Wasabi, "us-east-2" },
            },
            Value = "us-east-2",
        };
        public static readonly S3Region USWest1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "US West (N. California)" },
                { S3BackupLocationType.Wasabi, "us-west-1" },
            },
            Value = "us-west-1",
        };
        public static readonly S3Region EUCentral1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "EU (Frankfurt)" },
                { S3BackupLocationType.Wasabi, "eu-central-1" },
            },
            Value = "eu-central-1",
        };
        /// <summary>
        /// Labels can differ per host for the same code (Zurich for AWS, Frankfurt for Wasabi
        /// here); Build ignores labels, so the URL depends only on Value and the host type.
        /// </summary>
        public static readonly S3Region EUCentral2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "EU (Zurich)" },
                { S3BackupLocationType.Wasabi, "eu-central-2 (Frankfurt)" },
            },
            Value = "eu-central-2",
        };
        public static readonly S3Region EUWest1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "EU (Ireland)" },
                { S3BackupLocationType.Wasabi, "eu-west-1 (London)" },
            },
            Value = "eu-west-1",
        };
        public static readonly S3Region EUWest2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "EU (London)" },
                { S3BackupLocationType.Wasabi, "eu-west-2 (Paris)" },
            },
            Value = "eu-west-2",
        };
        public static readonly S3Region APNorthEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Tokyo)" },
                { S3BackupLocationType.Wasabi, "ap-northeast-1 (Tokyo)" },
            },
            Value = "ap-northeast-1",
        };
        public static readonly S3Region APNorthEast2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Seoul)" },
                { S3BackupLocationType.Wasabi, "ap-northeast-2 (Osaka)" },
            },
            Value = "ap-northeast-2",
        };
        public static readonly S3Region CACentral1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Canada (Central)" },
                { S3BackupLocationType.Wasabi, "ca-central-1 (Toronto)" },
            },
            Value = "ca-central-1",
        };
        public static readonly S3Region APSouthEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Singapore)" },
                { S3BackupLocationType.Wasabi, "ap-southeast-1 (Singapore)" },
            },
            Value = "ap-southeast-1",
        };
        public static readonly S3Region APSouthEast2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Sydney)" },
                { S3BackupLocationType.Wasabi, "ap-southeast-2 (Sydney)" },
            },
            Value = "ap-southeast-2",
        };
        /// <summary>
        /// Wasabi is the only key, so an AWS location with region us-central-1 fails the
        /// IsHostSupported check and Build throws NotSupportedException.
        /// </summary>
        public static readonly S3Region USCentral1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.Wasabi, "us-central-1" },
            },
            Value = "us-central-1",
        };
        /// <summary>
        /// From here to the end of the catalog each entry lists AWS alone, so a Wasabi location
        /// using any of these codes is rejected the same way.
        /// </summary>
        public static readonly S3Region USWest2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "US West (Oregon)" },
            },
            Value = "us-west-2",
        };
        public static readonly S3Region APEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Hong Kong)" },
            },
            Value = "ap-east-1",
        };
        public static readonly S3Region APSouth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Mumbai)" },
            },
            Value = "ap-south-1",
        };
        public static readonly S3Region APSouth2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Hyderabad)" },
            },
            Value = "ap-south-2",
        };
        public static readonly S3Region APNorthEast3 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Osaka-Local)" },
            },
            Value = "ap-northeast-3",
        };
        public static readonly S3Region APSouthEast3 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Jakarta)" },
            },
            Value = "ap-southeast-3",
        };
        public static readonly S3Region APSouthEast4 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Melbourne)" },
            },
            Value = "ap-southeast-4",
        };
        public static readonly S3Region APSouthEast5 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Asia Pacific (Malaysia)" },
            },
            Value = "ap-southeast-5",
        };
        public static readonly S3Region EUWest3 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "EU (Paris)" },
            },
            Value = "eu-west-3",
        };
        public static readonly S3Region EUNorth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "EU (Stockholm)" },
            },
            Value = "eu-north-1",
        };
        public static readonly S3Region EUSouth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "EU (Milan)" },
            },
            Value = "eu-south-1",
        };
        public static readonly S3Region EUSouth2 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "EU (Spain)" },
            },
            Value = "eu-south-2",
        };
        public static readonly S3Region ILCentral1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Israel (Tel Aviv)" },
            },
            Value = "il-central-1",
        };
        public static readonly S3Region SAEast1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "South America (São Paulo)" },
            },
            Value = "sa-east-1",
        };
        public static readonly S3Region MECentral1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Middle East (UAE)" },
            },
            Value = "me-central-1",
        };
        public static readonly S3Region MESouth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Middle East (Bahrain)" },
            },
            Value = "me-south-1",
        };
        /// <summary>
        /// A new entry must be declared above Regions and also added to that list, or Build's
        /// lookup will not find its code.
        /// </summary>
        public static readonly S3Region AFSouth1 = new S3Region
        {
            SupportedHost = new Dictionary<S3BackupLocationType, string>
            {
                { S3BackupLocationType.AWS, "Africa (Cape Town)" },
            },
            Value = "af-south-1",
        };

        /// <summary>
        /// Static readonly fields initialize in textual order, so this list must stay after every
        /// entry; placed above them it would hold nulls and Build's lookup would throw
        /// NullReferenceException on reg.Value. It holds every instance declared above, each Value
        /// once, and its order does not change what Single returns.
        /// </summary>
        public static readonly List<S3Region> Regions = new List<S3Region>
        {
            MinIO, 
            USEast1, USEast2, USWest001, USWest002, USWest003, USWest1, USWest2, USCentral1, EUCentral003, EUCentral1, EUCentral2, EUNorth1, EUSouth1, EUSouth2, EUWest1, EUWest2, EUWest3, APEast1, APNorthEast1, APNorthEast2, APNorthEast3, APSouth1, APSouth2, APSouthEast1, APSouthEast2, APSouthEast3, APSouthEast4, APSouthEast5, CACentral1, SAEast1, ILCentral1, MECentral1, MESouth1, AFSouth1
        };
    }
}
