/*
 * Keeps the folder backup location, realm enumerator provider and root folder name it is given, so
 * it can serve as an origin location provider.
 */
using System.Threading;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Foundation.Providers
{
    partial class FolderOriginLocationOperation : IOriginLocationProvider
    {
        private readonly FolderBackupLocation backupLocation;
        private readonly IRealmEnumeratorProvider realmEnumeratorProvider;
        private readonly string rootFolderName;

        /// <summary>
        /// Stores each argument as given, without null checks.
        /// </summary>
        public FolderOriginLocationOperation(FolderBackupLocation backupLocation, IRealmEnumeratorProvider realmEnumeratorProvider, string rootFolderName)
        {
            this.backupLocation = backupLocation;
            this.realmEnumeratorProvider = realmEnumeratorProvider;
            this.rootFolderName = rootFolderName;
        }

        /// <summary>
        /// Does no work, so it always returns without throwing.
        /// </summary>
        public void TestConnection()
        {
        }

        /// <summary>
        /// Does not keep the token.
        /// </summary>
        public void SetCancellationToken(CancellationToken cancellationToken)
        {
        }
    }
}
