/*
 * Represents a folder used as a backup target by its path, with an identity inherited from
 * GuidIdentified. Its single shared comparer requires the same Id and a path that is ordinally
 * equal.
 */
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Services.Server.Config.Wrappers
{
    /// <summary>
    /// A folder backup location. 
    /// </summary>
    public class FolderBackupLocation : GuidIdentified
    {
        #region Public Class: FullComparer

        /// <summary>
        /// Some predefined comparers so we don't have to write this multiple times.
        /// </summary>
        public class FullComparer : IEqualityComparer<FolderBackupLocation>
        {
            public static readonly FullComparer Instance = new FullComparer();

            private FullComparer()
            {

            }

            public bool Equals(FolderBackupLocation x, FolderBackupLocation y)
            {
                if (x == y)
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                // Paths are compared ordinally and with case sensitivity, so two paths that differ
                // only in letter case count as different locations.
                return Object.Equals(x.Id, y.Id)
                    && StringComparer.Ordinal.Equals(x.Path, y.Path);
            }

            public int GetHashCode(FolderBackupLocation obj)
            {
                // A null path hashes to zero. string.GetHashCode is ordinal, which keeps the hash
                // consistent with the ordinal comparison in Equals.
                return obj.Id.GetHashCode()
                    ^ (obj.Path == null ? 0 : obj.Path.GetHashCode());
            }
        }

        #endregion

        #region Public Class: Fields

        public string Path;

        #endregion

        #region Public Class: Methods

        public override string ToString()
        {
            // A null Path appends nothing after the space, because string concatenation treats
            // null as empty.
            return base.ToString() + " " + this.Path;
        }

        #endregion
    }
}
