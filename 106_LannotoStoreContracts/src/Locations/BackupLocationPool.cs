/*
 * Represents a drive-rotation location whose members are themselves backup locations, with a
 * comparer that extends the base comparison to the member list. Members are compared pairwise in
 * order through InheritanceComparer, so each member is checked using its own subtype's fields, and
 * a pool holding the same members in a different order is unequal. The hash XORs member hashes,
 * which ignores order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.Locations
{
    [DataContract]
    public class BackupLocationPool : BackupLocation
    {
        public BackupLocationPool()
            : base(BackupLocationType.DriveRotation, RestoreTypes.UseCustomFileForRestoreableVersions)
        {
        }

        [DataMember]
        public IEnumerable<BackupLocation> PoolMembers;

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // The member sequence is added as one value rather than being expanded into separate
            // properties.
            props.Add(nameof(PoolMembers), PoolMembers);
        }

        public new class DeepComparer : IEqualityComparer<BackupLocationPool>
        {
            public static readonly DeepComparer Instance = new DeepComparer();

            private DeepComparer()
            {
            }

            public bool Equals(BackupLocationPool x, BackupLocationPool y)
            {
                if (!BackupLocation.DeepComparer.Instance.Equals(x, y))
                    return false;

                if (x.PoolMembers == null)
                    return y.PoolMembers == null;
                // SequenceEqual requires the same length and the same order; a null member list on
                // only one side makes the pools unequal.
                if (y.PoolMembers == null || !x.PoolMembers.SequenceEqual(y.PoolMembers, InheritanceComparer.Instance))
                    return false;

                return true;
            }

            public int GetHashCode(BackupLocationPool obj)
            {
                var result = BackupLocation.DeepComparer.Instance.GetHashCode();
                // ReSharper disable once InvertIf
                if (obj.PoolMembers != null)
                {
                    // ReSharper disable once LoopCanBeConvertedToQuery
                    foreach (var poolMember in obj.PoolMembers)
                    {
                        // Equal sequences produce equal XOR results, so this order-insensitive
                        // hash stays consistent with the ordered equality.
                        result ^= InheritanceComparer.Instance.GetHashCode(poolMember);
                    }
                }

                return result;
            }
        }
    }
}
