using System;
using System.Collections.Generic;
using System.IO;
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
    }
}
