/*
 * Cloud variant of the root info provider that keeps all of the base class's realm and entity
 * lookups unchanged.
 */
using System;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers.Common.Info
{
    public class CloudRootInfoProvider : BaseRootInfoProvider
    {
        public CloudRootInfoProvider(IBackupLocationManager backupLocationManager, BaseRootPathProvider rootPathProvider) : base(backupLocationManager, rootPathProvider)
        {
        }

        /// <summary>
        /// Every call throws NotSupportedException, so callers cannot get a tracked size from this
        /// provider.
        /// </summary>
        public override long GetTrackedSize(Guid? installationId = null, Guid? realmId = null)
        {
            throw new NotSupportedException("Method GetTrackedSize not supported");
        }
    }
}
