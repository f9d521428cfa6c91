/*
 * Pairs a connection string with an identity inherited from GuidIdentified, and supplies a single
 * shared comparer. That comparer treats two locations as equal only when both the Id and the exact
 * connection string match.
 */
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Services.Server.Config.Wrappers
{
    public class AzureBackupLocation : GuidIdentified
    {
        #region Public Class: FullComparer

        /// <summary>
        /// Some predefined comparers so we don't have to write this multiple times.
        /// </summary>
        public class FullComparer : IEqualityComparer<AzureBackupLocation>
        {
            /// <summary>
            /// The constructor is private, so this shared instance is the only way to get the
            /// comparer, for example to pass it to a HashSet or to Distinct.
            /// </summary>
            public static readonly FullComparer Instance = new FullComparer();

            private static readonly IEqualityComparer<string> ConnStringComparer = StringComparer.Ordinal;

            private FullComparer()
            {

            }

            public bool Equals(AzureBackupLocation x, AzureBackupLocation y)
            {
                // The reference check comes first, so the same object, or two nulls, counts as
                // equal without any field being read.
                if (x == y)
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                return Object.Equals(x.Id, y.Id)
                    && ConnStringComparer.Equals(x.ConnectionString, y.ConnectionString);
            }

            public int GetHashCode(AzureBackupLocation obj)
            {
                // The hash combines the Id hash with the ordinal hash of the connection string. A
                // null string uses zero, so objects that are equal under Equals produce equal
                // hashes.
                return obj.Id.GetHashCode()
                    ^ (obj.ConnectionString == null ? 0 : ConnStringComparer.GetHashCode(obj.ConnectionString));
            }
        }

        #endregion

        #region Public Class: Fields

        public string ConnectionString;

        #endregion
    }
}
