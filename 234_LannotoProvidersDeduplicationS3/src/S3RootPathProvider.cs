using System;
using System.Text.RegularExpressions;
using Lannoto.Common.Core.Collections;
using Lannoto.Contracts.Deduplication;

namespace Lannoto.Providers.Deduplication.S3
{
    public class S3RootPathProvider
    {
        /// <summary>
        /// Regex for identifying pathnames.
        /// </summary>
        public static readonly Regex RealmRegex = new Regex(@"\\[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$", RegexOptions.Compiled);

        /// <summary>
        /// File pattern matching the names produced by GetRealmHashFilename.
        /// </summary>
        public const string RealmHashPattern = "H*.altj";

        public S3RootPathProvider()
        {
        }

        /// <summary>
        /// Get hash as string
        /// </summary>
        public static string RealmHashAsString(byte[] realmHash)
        {
            return ByteArray.ToHexString(realmHash);
        }

        public static string GetRealmHashFilename(byte[] realmHash)
        {
            // The :D specifier has no effect on a string, so the name is "H" + hex of the hash +
            // ".altj".
            return $"H{RealmHashAsString(realmHash):D}.altj";
        }

        /// <summary>
        /// Get path to the realm from hash of a backup
        /// </summary>
        public string GetRealmHashPath(byte[] realmHash)
        {
            return GetRealmHashFilename(realmHash);
        }

        /// <summary>
        /// Produces "serviceId/realmId". Rejects an empty GUID and a service ID that is blank or
        /// equal to the empty GUID string.
        /// </summary>
        public static string GetRealmFolderName(string dedupServiceId, Guid realmId)
        {
            if (realmId == Guid.Empty)
            {
                throw new ArgumentException("Empty realm ID is not allowed");
            }

            if (dedupServiceId == Guid.Empty.ToString() || string.IsNullOrWhiteSpace(dedupServiceId))
            {
                throw new ArgumentException("Empty dedup service ID is not allowed");
            }

            return string.Format("{0:D}/{1:D}", dedupServiceId, realmId);
        }

        /// <summary>
        /// Get the folder of the realm for the given dedup service.
        /// </summary>
        public string GetRealmFolder(string dedupServiceId, Guid realmId)
        {
            return GetRealmFolderName(dedupServiceId, realmId);
        }

        /// <summary>
        /// Get Realm path provider.
        /// </summary>
        public S3RealmPathProvider GetRealmPathProvider(string dedupServiceId, Guid realmId)
        {
            return new S3RealmPathProvider(GetRealmFolder(dedupServiceId, realmId));
        }
    }
}
