using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers
{
    partial class FolderOriginLocationOperation
    {
        public IEnumerable<RealmDetails> GetRealmsDetails()
        {
            return realmEnumeratorProvider.GetRealmsDetails(null);
        }

        /// <summary>
        /// Removes the realm's folder under the root folder with everything in it.
        /// </summary>
        public void DeleteRealm(Guid realmID)
        {
            var realmFolder = Path.Combine(backupLocation.Path, BaseRealmPathProvider.GetRealmFolder(rootFolderName, realmID));
            if (Directory.Exists(realmFolder))
            {
                Directory.Delete(realmFolder, true);
            }
        }

        /// <summary>
        /// A set of origin files is one folder beside the realms under the root folder, named
        /// like the Azure containers of origin files, e.g. "orig-mail-0123456789abcdef0123456789abcdef".
        /// </summary>
        private string OriginFolder(string product, Guid key1)
        {
            return Path.Combine(backupLocation.Path, rootFolderName, string.Format("orig-{0}-{1:n}", product, key1).ToLowerInvariant());
        }

        /// <summary>
        /// An earlier file under the same key is replaced.
        /// </summary>
        public void PutOriginFile(OriginFileKey key, Stream data, CancellationToken cancellationToken)
        {
            var folder = Directory.CreateDirectory(OriginFolder(key.Product, key.Key1)).FullName;
            using (var file = File.Create(Path.Combine(folder, key.Key2)))
            {
                data.CopyToAsync(file, 81920, cancellationToken).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// A missing file throws FileNotFoundException.
        /// </summary>
        public void FetchOriginFile(OriginFileKey key, Stream data, CancellationToken cancellationToken)
        {
            using (var file = File.OpenRead(Path.Combine(OriginFolder(key.Product, key.Key1), key.Key2)))
            {
                file.CopyToAsync(data, 81920, cancellationToken).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Returns false when the set did not exist.
        /// </summary>
        public bool DeleteOriginFileSet(string product, Guid key1)
        {
            var folder = OriginFolder(product, key1);
            if (!Directory.Exists(folder))
            {
                return false;
            }
            Directory.Delete(folder, true);
            return true;
        }

        /// <summary>
        /// A set that does not exist has no files.
        /// </summary>
        public IEnumerable<OriginFileKey> EnumerateOriginFiles(string product, Guid key1)
        {
            var folder = OriginFolder(product, key1);
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<OriginFileKey>();
            }
            return Directory.GetFiles(folder)
                .Select(path => new OriginFileKey { Product = product.ToLowerInvariant(), Key1 = key1, Key2 = Path.GetFileName(path) })
                .ToList();
        }
    }
}
