/*
 * Exposes the session's temp and working folders with a realm path provider for each, leases
 * unique temp subfolder providers, and purges either the temp folder or one entity's folder.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface ILocalFolderProvider
    {
        string SessionTempFolder { get; }
        string SessionWorkingFolder { get; }
        IRealmPathProvider TempRealmPathProvider { get; }
        IRealmPathProvider LocalRealmPathProvider { get; }

        ILease<IRealmPathProvider> GetUniqueTempSubFolderPathProvider();
        void PurgeTempFolder();
        void PurgeEntityFolder(EntityIdentifier entity);
    }
}
