/*
 * Derives a base realm selector by cloning a selector and removing the HashAndSalt component from
 * its partition, and hashes that base selector. The result no longer carries that component.
 */
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.Extensions
{
    public static class RealmSelectorExtensions
    {
        public static RealmSelector GetBaseRealmSelector(this RealmSelector realmSelector)
        {
            // The edits below are made on the clone, so the caller's selector keeps its own
            // Partition.
            var newSelector = (RealmSelector)realmSelector.Clone();
            // A selector with no encoded partition comes back as a plain clone with nothing
            // removed.
            if (newSelector.EncodedPartition != null)
            {
                var partition = newSelector.GetDecodedPartition();
                partition.TryRemoveComponent(Partition.Component.HashAndSalt);
                newSelector.Partition = partition;
            }
            return newSelector;
        }

        public static byte[] GetBaseRealmSelectorHash(this RealmSelector realmSelector)
        {
            // The hash is taken from the stripped clone, never from the selector passed in.
            return realmSelector.GetBaseRealmSelector().GetRealmSelectorHash();
        }
    }
}
