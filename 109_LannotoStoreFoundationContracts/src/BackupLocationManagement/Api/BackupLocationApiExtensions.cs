using System.Collections.Generic;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public static class BackupLocationApiExtensions
    {
        /// <summary>
        /// Asks the api for the versions of one key, newest first, whatever its default order.
        /// </summary>
        public static IEnumerable<string> ListVersionsDesc(this IBackupLocationApi api, string key)
        {
            return api.ListVersions(key, ListVersionsOrder.Descending);
        }

        /// <summary>
        /// Return all versions of all objects with specified <paramref name="prefix"/>.
        /// The final keys are returned in a "key-order-as-returned-from-api", and the versions are returned in descending order.
        /// E.g. if the api returns the keys in alphabetical order, the keys that will be returned will be in alphabetical order,
        /// and for each key, the versions will be in descending order.
        /// </summary>
        /// <param name="prefix">Prefix of the keys to return</param>
        /// <param name="recursive">Groups objects into folder-like structures based on the API's specified delimiter</param>
        public static IEnumerable<IObjectInfoGroup> ListObjectVersionsDesc(this IBackupLocationApi api, string prefix, bool recursive = true)
        {
            // Objects arrive grouped by key, so only the current run of versions is buffered and a
            // group is emitted when the key changes.
            string currentKey = null;
            List<ObjectInfo> currentObjectInfos = null;

            // Flips an ascending list in place so each group is newest first; any other default
            // order throws when the first group is built, not when iteration starts.
            ObjectInfoGroup GetObjectInfoGroup()
            {
                if (api.DefaultVersionOrder == ListVersionsOrder.Ascending)
                    currentObjectInfos.Reverse();
                else if (api.DefaultVersionOrder != ListVersionsOrder.Descending)
                    throw new System.NotSupportedException($"Order {api.DefaultVersionOrder} not supported");
                return new ObjectInfoGroup (currentKey, currentObjectInfos);
            }

            foreach (var objectInfo in api.ListVersionedObjectInfos(prefix, recursive))
            {
                // A key that reappears after another key starts a new group, so one key can be
                // split into several groups if the api does not return its versions together.
                if (objectInfo.Key != currentKey)
                {
                    if (currentKey != null)
                        yield return GetObjectInfoGroup();
                    // A fresh list is started for each group, so reversing or holding an emitted
                    // group is never affected by later items.
                    currentObjectInfos = null;
                }

                currentKey = objectInfo.Key;
                CollectionHelpers.AddToNullableList(ref currentObjectInfos, objectInfo);
            }

            // Emits the last group; an empty listing yields no groups.
            if (currentKey != null)
                yield return GetObjectInfoGroup();
        }
    }
}
