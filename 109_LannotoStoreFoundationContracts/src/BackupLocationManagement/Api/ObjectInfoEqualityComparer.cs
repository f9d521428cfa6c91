/*
 * Compares object entries by key and version id only, ignoring subclass and any extra fields; the
 * private constructor leaves Instance as the only comparer.
 */
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public class ObjectInfoEqualityComparer : IEqualityComparer<ObjectInfo>
    {
        public static readonly ObjectInfoEqualityComparer Instance = new ObjectInfoEqualityComparer();

        private ObjectInfoEqualityComparer()
        {
        }

        public bool Equals(ObjectInfo x, ObjectInfo y)
        {
            if (ReferenceEquals(x, y) )
                return true;
            if ((x == null) || (y == null))
                return false;

            // A BlockObjectInfo and an ErrorObjectInfo with the same key and version therefore
            // compare equal.
            return x.Key == y.Key && x.VersionId == y.VersionId;
        }

        public int GetHashCode(ObjectInfo obj)
        {
            var hc = new System.HashCode();
            // Null parts are skipped, so key "a" with a null version hashes only "a"; entries that
            // are equal still hash alike.
            if (obj?.Key != null)
                hc.Add(obj?.Key);
            if (obj?.VersionId != null)
                hc.Add(obj?.VersionId);
            return hc.ToHashCode();
        }
    }
}
