/*
 * Describes an Azure backup location that authenticates with SAS tokens keyed by RealmResource
 * instead of a connection string, and supplies a deep equality comparer for it. The comparer first
 * defers to BackupLocation.DeepComparer for the shared type, name and pool fields, then compares
 * the token dictionaries key by key with case-insensitive values. Its hash starts from the base
 * hash and XORs in each key's hash and each non-null token's case-insensitive hash.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Locations
{
    /// <summary>
    /// This class is identical to AzureBackupLocation, but holds with it a
    /// set of SAS uris, which will be used instead of an azure connection string.
    /// </summary>
    [DataContract]
    public class AzureSasBackupLocation : BackupLocation
    {
        public AzureSasBackupLocation()
            : base(BackupLocationType.AzureSas, RestoreTypes.UseCustomFileForRestoreableVersions)
        {
        }

        /// <summary>
        /// Set of SAS tokens, one per realm resource
        /// </summary>
        [DataMember]
        public IDictionary<RealmResource, string> SasTokens;

        public new class DeepComparer : IEqualityComparer<AzureSasBackupLocation>
        {
            public static readonly DeepComparer Instance = new DeepComparer();
            public static readonly IEqualityComparer<string> TokenComparer = StringComparer.OrdinalIgnoreCase;

            private DeepComparer()
            {
            }

            public bool Equals(AzureSasBackupLocation x, AzureSasBackupLocation y)
            {
                if (!BackupLocation.DeepComparer.Instance.Equals(x, y))
                {
                    return false;
                }

                // Two null dictionaries count as equal; a null dictionary against a non-null one
                // does not.
                if (x.SasTokens == null)
                    return y.SasTokens == null;
                if (y.SasTokens == null)
                    return false;
                // With equal counts, finding every key of x in y with a matching token proves both
                // dictionaries hold the same keys, so no reverse pass over y is needed.
                if (x.SasTokens.Count != y.SasTokens.Count)
                    return false;

                foreach (var pair in x.SasTokens)
                {
                    if (!y.SasTokens.TryGetValue(pair.Key, out var otherToken) || !TokenComparer.Equals(pair.Value, otherToken))
                        return false;
                }

                return true;
            }

            public int GetHashCode(AzureSasBackupLocation obj)
            {
                var result = BackupLocation.DeepComparer.Instance.GetHashCode(obj);
                // ReSharper disable once InvertIf
                if (obj.SasTokens != null)
                {
                    // ReSharper disable once LoopCanBeConvertedToQuery
                    foreach (var pair in obj.SasTokens)
                    {
                        // XOR ignores order, so dictionary enumeration order does not change the
                        // hash; tokens are hashed with the same case-insensitive comparer that
                        // Equals uses, so tokens differing only in case hash alike.
                        result ^= pair.Key.GetHashCode();
                        if (pair.Value != null)
                            result ^= TokenComparer.GetHashCode(pair.Value);
                    }
                }

                return result;
            }
        }
    }
}
