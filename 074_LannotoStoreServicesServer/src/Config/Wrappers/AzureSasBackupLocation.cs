/*
 * Describes a backup location as an Id plus a map of SAS token strings keyed by RealmResource. It
 * also supplies a singleton equality comparer that treats two locations as equal only when their
 * Ids match and their token maps hold the same keys with ordinally equal values.
 */
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Store.Services.Server.Config.Wrappers
{
    public class AzureSasBackupLocation : GuidIdentified
    {
        #region Public Class: FullComparer

        /// <summary>
        /// Some predefined comparers so we don't have to write this multiple times.
        /// </summary>
        public class FullComparer : IEqualityComparer<AzureSasBackupLocation>
        {
            /// <summary>
            /// Single shared instance; the private constructor means callers use this rather than
            /// creating their own.
            /// </summary>
            public static readonly FullComparer Instance = new FullComparer();

            /// <summary>
            /// Ordinal comparison: tokens differing only in case count as different.
            /// </summary>
            private static readonly IEqualityComparer<string> TokenComparer = StringComparer.Ordinal;

            private FullComparer()
            {

            }

            public bool Equals(AzureSasBackupLocation x, AzureSasBackupLocation y)
            {
                // Reference check first, so the same object or two nulls return true.
                if (x == y)
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                if (!Object.Equals(x.Id, y.Id))
                {
                    return false;
                }

                // A null map equals only another null map, never an empty one.
                if (x.SasTokens == null || y.SasTokens == null)
                {
                    return x.SasTokens == y.SasTokens;
                }

                // The key sets are checked both ways because a one-sided Except would miss keys
                // that appear only in y. Both SasTokens are non-null from here on.
                if (x.SasTokens.Keys.Except(y.SasTokens.Keys).Any())
                {
                    return false;
                }

                if (y.SasTokens.Keys.Except(x.SasTokens.Keys).Any())
                {
                    return false;
                }

                foreach (var pair in x.SasTokens)
                {
                    if (!TokenComparer.Equals(pair.Value, y.SasTokens[pair.Key]))
                    {
                        return false;
                    }
                }

                return true;
            }

            public int GetHashCode(AzureSasBackupLocation obj)
            {
                // Id, every key and every non-null value are combined by XOR, so pair order does
                // not matter: pairs (A,t1),(B,t2) give Id^A^t1^B^t2 in either order.
                int ret = obj.Id.GetHashCode();

                if (obj.SasTokens != null)
                {
                    foreach (var pair in obj.SasTokens)
                    {
                        ret ^= pair.Key.GetHashCode();

                        // A null token adds nothing beyond its key's hash.
                        if (pair.Value != null)
                        {
                            ret ^= TokenComparer.GetHashCode(pair.Value);
                        }
                    }
                }

                return ret;
            }
        }

        #endregion

        #region Public Class: Fields

        /// <summary>
        /// May be null; the comparer treats null and empty maps as different.
        /// </summary>
        public IDictionary<RealmResource, string> SasTokens;

        #endregion
    }
}
