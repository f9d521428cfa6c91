/*
 * Describes a backup location by its type, its name and an optional pool, with an identity
 * inherited from GuidIdentified. Its single shared comparer matches on all four values: Id, type,
 * the name compared ordinally, and pool id.
 */
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Services.Server.Config.Wrappers
{
    public class BackupLocation : GuidIdentified
    {
        #region Public Class: FullComparer

        /// <summary>
        /// Some predefined comparers so we don't have to write this multiple times.
        /// </summary>
        public class FullComparer : IEqualityComparer<BackupLocation>
        {
            public static readonly FullComparer Instance = new FullComparer();

            private FullComparer()
            {

            }

            public bool Equals(BackupLocation x, BackupLocation y)
            {
                if (x == y)
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }

                // Every field must match. Names are compared ordinally, so 'Main' and 'main' are
                // different locations.
                return object.Equals(x.Id, y.Id)
                    && object.Equals(x.BackupLocationType, y.BackupLocationType)
                    && StringComparer.Ordinal.Equals(x.Name, y.Name)
                    && object.Equals(x.PoolId, y.PoolId);
            }

            public int GetHashCode(BackupLocation obj)
            {
                // A null name hashes to zero, which agrees with Equals treating two null names as
                // equal.
                return obj.Id.GetHashCode()
                    ^ obj.BackupLocationType.GetHashCode()
                    ^ (obj.Name == null ? 0 : obj.Name.GetHashCode())
                    ^ obj.PoolId.GetHashCode();
            }
        }

        #endregion

        #region Public Class: Fields

        public BackupLocationType BackupLocationType;
        public string Name;
        public Guid PoolId;

        #endregion

        #region Public Class: Properties

        /// <summary>
        /// A location belongs to a pool exactly when PoolId holds a non-empty Guid. Guid.Empty
        /// marks a location that stands alone.
        /// </summary>
        public bool IsPoolMember => PoolId != Guid.Empty;

        #endregion

        #region Public Class: Methods

        public override string ToString()
        {
            // Names are quoted so that empty names or names with spaces stay visible, and a null
            // name prints as <null>. For example, a name Main prints as 'Main'.
            return String.Format("{0} {1} {2} {3}", base.ToString(), BackupLocationType, Name == null ? "<null>" : "'" + Name + "'", PoolId);
        }

        #endregion
    }
}
